/*
 * Builds a tabbed WinForms dialog that edits the surface attributes shared by a selection and
 * loads each field from the SelectionState before any change handler is attached. The effective
 * surface type decides which tabs and rows show, what the viewport preview draws and which checks
 * ValidateInput runs. When the selection disagrees on type, CurrentType is null and every tab and
 * row is shown. The PanelPreview is created on the first Shown event, updated whenever the type,
 * span or targets change, and switched off in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AxisBridge.Attributes;
using AxisBridge.Library;
using AxisBridge.Loads;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AxisBridge.UI
{
    /// <summary>
    /// Edit the attributes of one or more AxDomains: the real finite-element surface (material,
    /// thickness, orientation, area loads) or a load panel that only transfers its load to the
    /// beams / walls / columns it rests on (two-way) or along a chosen span direction (one-way).
    /// </summary>
    public class DomainAttrForm : AttrFormBase
    {
        /// <summary>
        /// Attribute keys edited as single values; each one matches a key read in LoadFields.
        /// </summary>
        public static readonly string[] ScalarKeys =
        {
            "Ax_FEType", "Ax_Material", "Ax_Thickness", "Ax_LocalAxis",
            "Ax_Eccentricity", "Ax_SpanDirection", "Ax_EdgeSpacing",
            "Ax_SpanTolerance", "Ax_LoadTargets", "Ax_Parts"
        };

        /// <summary>
        /// Keys of the multi-row load attributes, one per load grid on the Loads tab.
        /// </summary>
        public static readonly string[] FamilyKeys = { "Ax_DistLoad", "Ax_PointLoad" };

        private readonly ComboField feType, material;
        private readonly TextField thickness, localAxis, eccentricity;
        private readonly SpanField spanDir;
        private readonly TargetsField targets;
        /// <summary>
        /// Not readonly, because it is created only once the dialog is shown and the selection's
        /// Objects exist, and it is cleared again in Dispose; every use must null-check it.
        /// </summary>
        private PanelPreview preview;
        private readonly TextField edgeSpacing, spanTolerance, parts;
        /// <summary>
        /// Kept so UpdateVisibility can rebuild the visible tab set from these pages in a fixed
        /// order.
        /// </summary>
        private readonly TabPage pageDomain, pagePanel, pageLoads, pageParts;
        /// <summary>
        /// Row handles so whole sections, hints included, can be hidden together when the type
        /// changes.
        /// </summary>
        private readonly FieldPage.Row rowSpan, rowSpacing, rowTolerance, rowTwoWayNote, rowTargets,
            rowOneWayNote, rowTwoWaySection, rowOneWaySection;

        public DomainAttrForm(SelectionState state, AxLibrary library, RhinoDoc doc)
            : base("AxDomain - surface attributes",
                state.Count == 1 ? "1 surface selected" : state.Count + " surfaces selected", state, library,
                doc, new Size(820, 600))
        {
            // --- Domain tab
            feType = TypeField("Ax_FEType", AxSchema.SurfaceTypes, AxSchema.SurfaceTypeLabels, "Surface type");

            FieldPage domain = new FieldPage();
            domain.Section("Domain (finite elements)");
            Button pickMat;
            material = MaterialField(out pickMat);
            domain.Add("Material", material.Control,
                "From the document library, or an AxisVM catalog name (C30/37, S355, GL24h).", pickMat);
            // The placeholder uses the same 0.2 length that LoadFields passes as the default
            // thickness, converted by DocLength.
            thickness = Track(new TextField("Ax_Thickness", "e.g. " + DocLength(0.2)));
            domain.Add("Thickness", thickness.Control, "In " + DocUnitName + ".");
            localAxis = Track(new TextField("Ax_LocalAxis", "Auto"));
            domain.Add("Local x reference", localAxis.Control,
                "Blank = AxisVM automatic, or a direction vector such as 1,0,0.");
            eccentricity = Track(new TextField("Ax_Eccentricity", "none"));
            domain.Add("Eccentricity", eccentricity.Control,
                "Offset of the mid-plane along the surface normal, in " + DocUnitName +
                " (for a flat slab the z value is used, e.g. 0,0,-100).");
            pageDomain = AddPage("Domain", domain);

            // --- Load panel tab
            FieldPage panel = new FieldPage();
            rowTwoWaySection = panel.Section("Two-way load panel - load transfer");
            rowTwoWayNote = panel.AddWide(Theme.Hint(
                "The load is shared by the members it rests on. Leave it automatic, or pick exactly which " +
                "beams / walls / columns (curves or points) carry it - e.g. a slab spanning between two " +
                "beams only."));
            targets = Track(new TargetsField());
            // Accepts curves and points; picked ids are handed to the field, which adds them to
            // its own list.
            targets.PickRequested += () => RequestPick(
                "Pick the members (curves) and nodes (points) that receive this panel's load - Enter when done",
                ObjectType.Curve | ObjectType.Point, ids => targets.AddPicked(ids));
            rowTargets = panel.Add("Load goes to", targets.Control);

            rowOneWaySection = panel.Section("One-way load panel - span");
            rowOneWayNote = panel.AddWide(Theme.Hint(
                "The load spans in one direction to the edges perpendicular to it. The blue arrow in the viewport " +
                "shows the span of every selected panel while this dialog is open."));
            spanDir = Track(new SpanField());
            spanDir.PickRequested += () => RequestDirectionPick("Span direction", v =>
            {
                // An empty text means the picked vector gave no usable direction, and the field
                // keeps its previous value.
                string txt = SpanTools.VectorText(v);
                if (txt.Length > 0)
                    spanDir.SetPicked(txt);
            });
            rowSpan = panel.Add("Span direction", spanDir.Control,
                "Auto = the shorter span of the panel's smallest enclosing rectangle - also for L-shaped or " +
                "skewed panels. Directions are in the global XY plane.");
            edgeSpacing = Track(new TextField("Ax_EdgeSpacing", "blank = one panel over the whole bay"));
            rowSpacing = panel.Add("Edge strip width", edgeSpacing.Control,
                "Optional tributary edge-strip width in " + DocUnitName +
                "; creates two edge strips plus a centre panel.");
            // The blank default of 5 degrees in the placeholder is the same one quoted in the
            // ValidateInput message.
            spanTolerance = Track(new TextField("Ax_SpanTolerance", "blank = 5"));
            rowTolerance = panel.Add("Angle tolerance [deg]", spanTolerance.Control,
                "Edges and beams inside the panel at 90 deg +/- this angle to the span receive its load " +
                "(e.g. 10 = 80 to 100 deg). Also how much a side may bend and still count as straight.");
            pagePanel = AddPage("Load panel", panel);

            // --- Loads tab
            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6
            };
            LoadGrid area = Grid(LoadKind.SurfaceArea, "Ax_DistLoad", "Area loads",
                "One row per load - several load cases on the same surface are simply several rows (Duplicate moves to the next load case). Negative qz = downwards.");
            LoadGrid pointLoads = Grid(LoadKind.SurfacePoint, "Ax_PointLoad", "Point loads",
                "Location in " + DocUnitName + " (use Pick to click it in the viewport). The point should lie on the surface.");
            split.Panel1.Controls.Add(area);
            split.Panel2.Controls.Add(pointLoads);
            pageLoads = AddPage("Loads", split);
            // The splitter is sized only once the form is shown, when the container has its real
            // height; for example, a 400 px split gives a 220 px upper pane. The setter throws if
            // the value is out of range, so any failure leaves the default split.
            Shown += (s, e) =>
            {
                try { split.SplitterDistance = (int)(split.Height * 0.55); } catch { }
            };

            FieldPage partsPage = new FieldPage();
            partsPage.Section("AxisVM parts");
            parts = Track(new TextField("Ax_Parts", "e.g. Floor slabs; Level 1"));
            partsPage.Add("Parts", parts.Control,
                "Semicolon-separated part names (domains only - AxisVM parts cannot hold load panels).");
            pageParts = AddPage("Parts", partsPage);

            // Runs before the Changed handlers below are attached, so loading the initial values
            // cannot trigger the preview or the type-switch logic.
            LoadFields();

            spanDir.Changed += (s, e) => UpdatePreview();
            targets.Changed += (s, e) => UpdatePreview();
            Shown += (s, e) =>
            {
                // A second Shown handler, so both the preview creation and the splitter sizing
                // run; the null check means the preview is built at most once.
                if (preview == null && Objects != null)
                {
                    preview = new PanelPreview(Doc, Objects);
                    preview.Enabled = true;
                }
                UpdatePreview();
            };
            feType.Changed += (s, e) =>
            {
                string newType = CurrentType;
                // Switching to a domain type re-assigns a material or thickness that is still an
                // untouched default. Fields that show varies, were edited by the user, or are
                // empty are left alone.
                if (newType != null && !AxSchema.IsLoadPanel(newType))
                {
                    if (!material.ShowsVaries && !material.Touched && material.Value.Length > 0)
                        material.Assign(material.Value);
                    if (!thickness.ShowsVaries && !thickness.Touched && thickness.Value.Length > 0)
                        thickness.Assign(thickness.Value);
                }
                UpdateVisibility();
                UpdatePreview();
            };
            UpdateVisibility();
        }

        /// <summary>
        /// Shows the span direction and the picked load targets of the selected panels in the
        /// viewport while this dialog is open.
        /// </summary>
        private void UpdatePreview()
        {
            // The preview is null before the first Shown event, when no Objects were available,
            // and after Dispose.
            if (preview == null)
                return;
            string t = CurrentType;
            // The span arrow is drawn only for one-way panels and the targets only for two-way
            // panels; any other type, including a mixed one (null), clears both.
            preview.SpanValue = t == "OneWayLoadPanel" ? spanDir.PreviewValue : null;
            preview.SetTargets(t == "LoadPanel" ? targets.Ids : new List<Guid>());
            preview.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            // The preview is disabled and redrawn before the reference is dropped, so its drawing
            // disappears from the viewport.
            if (disposing && preview != null)
            {
                preview.Enabled = false;
                preview.Refresh();
                preview = null;
            }
            base.Dispose(disposing);
        }

        // --- state

        private string CurrentType
        {
            // Null means the selected surfaces disagree on the type; callers treat that as mixed.
            get { return feType.ShowsVaries ? null : feType.Value; }
        }

        private void LoadFields()
        {
            FieldState ts = State.Get("Ax_FEType");
            // When every object has the same type, the normalized name is used, falling back to
            // Shell if normalization yields null. Any other state also falls back to Shell.
            string effective = ts.Kind == FieldStateKind.Same
                ? (AxSchema.NormalizeSurfaceType(ts.Value) ?? "Shell") : "Shell";
            // isNew is true only when no selected object carries a type key at all; the same flag
            // is passed to every field.
            bool isNew = ts.Kind == FieldStateKind.AbsentAll;
            // With a uniform type, the combo gets the normalized name rather than the raw stored
            // text; otherwise the original state passes through, so varies or partial states are
            // kept.
            feType.Load(ts.Kind == FieldStateKind.Same ? FieldState.Of(effective) : ts, "Shell", isNew);

            material.Load(State.Get("Ax_Material"), "C30/37", isNew);
            thickness.Load(State.Get("Ax_Thickness"), DocLength(0.2), isNew);
            localAxis.Load(State.Get("Ax_LocalAxis"), "", isNew);
            eccentricity.Load(State.Get("Ax_Eccentricity"), "", isNew);
            spanDir.Load(State.Get("Ax_SpanDirection"), "", isNew);
            targets.Load(State.Get("Ax_LoadTargets"), "", isNew);
            edgeSpacing.Load(State.Get("Ax_EdgeSpacing"), "", isNew);
            spanTolerance.Load(State.Get("Ax_SpanTolerance"), "", isNew);
            parts.Load(State.Get("Ax_Parts"), "", isNew);
        }

        private void UpdateVisibility()
        {
            string t = CurrentType;
            bool mixed = t == null;
            // A mixed type sets all four flags to true, so every row and tab stays reachable.
            bool isDomain = mixed || !AxSchema.IsLoadPanel(t);
            bool isPanel = mixed || AxSchema.IsLoadPanel(t);
            bool oneWay = mixed || t == "OneWayLoadPanel";
            bool twoWay = mixed || t == "LoadPanel";

            // Chained assignment: the section header, hint and targets row share one visibility
            // value.
            rowTwoWaySection.Visible = rowTwoWayNote.Visible = rowTargets.Visible = twoWay;
            rowOneWaySection.Visible = rowOneWayNote.Visible = oneWay;
            rowSpan.Visible = rowSpacing.Visible = rowTolerance.Visible = oneWay;

            // The tab order is Domain, Load panel, Loads, Parts. Loads is always shown, while
            // Parts is shown only for domains, because parts cannot hold load panels.
            List<TabPage> pages = new List<TabPage>();
            if (isDomain)
                pages.Add(pageDomain);
            if (isPanel)
                pages.Add(pagePanel);
            pages.Add(pageLoads);
            if (isDomain)
                pages.Add(pageParts);
            ShowPages(pages);
        }

        protected override string ValidateInput()
        {
            string t = CurrentType;
            // The targets field reports incomplete when manual picking is chosen but no ids were
            // picked.
            if (t == "LoadPanel" && targets.IsIncomplete)
                return "'Only the members / nodes I pick' is selected, but nothing was picked. Pick the " +
                       "members, or switch back to Automatic.";

            Vector3d resolved;
            // A custom direction is rejected only if it was edited, is not the automatic long-span
            // keyword, is non-empty and cannot be resolved to a vector. A blank value therefore
            // passes as automatic.
            if (t == "OneWayLoadPanel" && spanDir.Touched && !SpanTools.IsAutoLong(spanDir.Value) &&
                !SpanTools.Resolve(spanDir.Value, null, out resolved) && spanDir.Value.Length > 0)
                return "The custom span direction must be a vector like 1,0,0 (and not vertical).";

            if (t == "OneWayLoadPanel" && spanTolerance.Touched &&
                spanTolerance.Value.Trim().Length > 0)
            {
                double parsed;
                // The comma is replaced before invariant parsing, so "7,5" reads as 7.5. The
                // accepted range is 0 inclusive up to 45 exclusive, so 44.9 passes and 45 fails.
                if (!double.TryParse(spanTolerance.Value.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
                    parsed < 0 || parsed >= 45)
                    return "The angle tolerance must be from 0 up to, but below, 45 degrees (blank = 5).";
            }

            // The thickness check is skipped for load panels, for a mixed type, for untouched
            // fields and for the literal "-"; for example, "0,2" parses as 0.2 and passes.
            if (t != null && !AxSchema.IsLoadPanel(t) && thickness.Touched && thickness.Value != "-")
            {
                double parsed;
                if (!double.TryParse(thickness.Value.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
                    return "Thickness must be a positive number (in " + DocUnitName + ").";
            }
            // Null tells the base form that every check passed; any other return value is the
            // message to show.
            return null;
        }
    }
}
