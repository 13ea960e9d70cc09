/*
 * Provides the WinForms editors and previews used when assigning AxisVM attributes to Rhino
 * objects: a span-direction field, a load-targets field, a viewport preview conduit, an edge-hinge
 * dialog and the node attribute form. SpanField and TargetsField do no picking themselves; they
 * raise PickRequested, and the host form hands the picked result back through SetPicked or
 * AddPicked. Their PreviewValue and Ids have the shape PanelPreview takes through SpanValue and
 * SetTargets, after which Refresh forces a redraw. EdgeHingeForm turns one of four release options
 * into a six-number stiffness string. PointAttrForm builds its pages on AttrFormBase from the
 * current selection state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AxisBridge.Attributes;
using AxisBridge.Library;
using AxisBridge.Loads;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AxisBridge.UI
{
    // ------------------------------------------------------------------ previews

    // Span Direction of a Ribbed Surface and Edge Load Direction: the panel
    // preview draws the resolved span as an arrow through the panel centre.
    public class SpanField : Field
    {
        /// <summary>
        /// Only rCustom makes the vector box editable, through UpdateState.
        /// </summary>
        readonly RadioButton rAuto, rAutoLong, rX, rY, rCustom;
        readonly CueTextBox vector;
        readonly Button pick;
        readonly TableLayoutPanel panel;
        /// <summary>
        /// True after SetVaries, when no radio is checked; it is cleared as soon as any option is
        /// checked or a value is set.
        /// </summary>
        bool none;
        public event Action PickRequested;

        public SpanField()
        {
            Key = "Ax_SpanDirection";
            rAuto = Radio("Auto - shorter span", true);
            rAutoLong = Radio("Auto - longer span", false);
            rX = Radio("Global X", false);
            rY = Radio("Global Y", false);
            rCustom = Radio("Custom", false);
            FlowLayoutPanel radios = new FlowLayoutPanel { AutoSize = true, WrapContents = true,
                Dock = DockStyle.Fill, Margin = new Padding(0) };
            radios.Controls.AddRange(new Control[] { rAuto, rAutoLong, rX, rY, rCustom });

            vector = new CueTextBox { Width = 160, Cue = "dx, dy, dz  e.g. 1,1,0" };
            pick = new Button { Text = "Pick in viewport...", AutoSize = true, Height = 25 };
            // The event is raised only when a handler is attached, so without a host form the
            // button does nothing.
            pick.Click += (s, e) => { if (PickRequested != null) PickRequested(); };

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = new Padding(0) };
            row.Controls.Add(vector);
            row.Controls.Add(pick);

            panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true,
                Margin = new Padding(0) };
            panel.Controls.Add(radios, 0, 0);
            panel.Controls.Add(row, 0, 1);

            // CheckedChanged fires for the radio being unchecked as well as the one being checked,
            // so only the newly checked one acts, giving one change per switch.
            foreach (RadioButton r in new[] { rAuto, rAutoLong, rX, rY, rCustom })
                r.CheckedChanged += (s, e) => {
                    if (((RadioButton)s).Checked) { none = false; UpdateState(); RaiseChanged(); }
                };
            // The text counts as a change only while Custom is active, so setting it in code under
            // another option raises nothing.
            vector.TextChanged += (s, e) => { if (rCustom.Checked) RaiseChanged(); };
            // rAuto starts checked, so this leaves the vector box disabled.
            UpdateState();
        }

        static RadioButton Radio(string text, bool on)
        {
            return new RadioButton { Text = text, AutoSize = true, Checked = on,
                Margin = new Padding(0, 4, 14, 2) };
        }

        void UpdateState()
        {
            vector.Enabled = rCustom.Checked;
        }

        public override Control Control { get { return panel; } }
        public override bool ShowsVaries { get { return StartedVaries && none; } }

        public override string Value
        {
            get
            {
                // Varies and Auto both give an empty string, and SetValue maps an empty string
                // back to Auto.
                if (none) return "";
                if (rAutoLong.Checked) return Loads.SpanTools.AutoLong;
                if (rX.Checked) return "x";
                if (rY.Checked) return "y";
                // The custom text is returned as typed, trimmed but not checked as a vector.
                if (rCustom.Checked) return vector.Text.Trim();
                return "";
            }
        }

        // Preview intent: the value that is actually on the selection right now,
        // and only in the single-value case - nothing is previewed for Varies.
        public string PreviewValue { get { return ShowsVaries ? null : Value; } }

        public override void SetValue(string value)
        {
            // The lower-cased copy is only used for matching; the custom branch keeps the caller's
            // casing, so " 1,1,0 " ends up in the box as "1,1,0". Null behaves like an empty
            // string and selects Auto.
            string v = (value ?? "").Trim().ToLowerInvariant();
            none = false;
            // An empty string, "auto", "0" and "-" all select the shorter-span Auto option.
            if (v == "" || v == "auto" || v == "0" || v == "-") rAuto.Checked = true;
            else if (Loads.SpanTools.IsAutoLong(v)) rAutoLong.Checked = true;
            else if (v == "x") rX.Checked = true;
            else if (v == "y") rY.Checked = true;
            else { vector.Text = value.Trim(); rCustom.Checked = true; }
            // If the matching radio was already checked, no CheckedChanged fires, so the state is
            // refreshed here directly.
            UpdateState();
        }

        protected override void SetVaries()
        {
            // Unchecking radios runs no handler logic because the handlers act only on a radio
            // becoming checked, so none stays true.
            none = true;
            foreach (RadioButton r in new[] { rAuto, rAutoLong, rX, rY, rCustom }) r.Checked = false;
            UpdateState();
        }

        // Called by the form when a Direction Edge was picked: the vector of that
        // polyline edge replaces the text and selects the custom option.
        public void SetPicked(string vectorText)
        {
            // The text is set before Assign is given the same string, so the box already shows the
            // picked vector.
            vector.Text = vectorText;
            Assign(vectorText);
        }
    }

    // Surface Load Targets: Automatic, or an explicit list of picked members and
    // nodes, with the picks also drawn in the viewport so the user can see
    // exactly what is targeted.
    public class TargetsField : Field
    {
        readonly RadioButton rAuto, rOnly;
        readonly Label count;
        readonly Button pick, clear;
        readonly TableLayoutPanel panel;
        /// <summary>
        /// Picks in order, without duplicates, since SetValue and AddPicked both test Contains. The
        /// list survives a switch to Automatic, so switching back to Only shows the same picks.
        /// </summary>
        readonly List<Guid> ids = new List<Guid>();
        bool none;
        public event Action PickRequested;

        public TargetsField()
        {
            Key = "Ax_LoadTargets";
            rAuto = new RadioButton { Text = "Automatic - every member and node in or on the panel",
                AutoSize = true, Checked = true, Margin = new Padding(0, 4, 0, 2) };
            rOnly = new RadioButton { Text = "Only the members / nodes I pick",
                AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            count = new Label { AutoSize = true, ForeColor = Theme.HintColor, Margin = new Padding(18, 8, 10, 0) };
            pick = new Button { Text = "Pick members...", AutoSize = true, Height = 25 };
            clear = new Button { Text = "Clear", AutoSize = true, Height = 25 };
            pick.Click += (s, e) => { if (PickRequested != null) PickRequested(); };
            // Clear empties the picks but leaves the selected option alone; it only refreshes the
            // count and raises a change.
            clear.Click += (s, e) => { ids.Clear(); ChoiceChanged(); };

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = new Padding(0) };
            row.Controls.AddRange(new Control[] { count, pick, clear });

            panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true,
                Margin = new Padding(0) };
            panel.Controls.Add(rAuto, 0, 0);
            panel.Controls.Add(rOnly, 0, 1);
            panel.Controls.Add(row, 0, 2);

            // As in SpanField, each radio acts only when it becomes checked.
            rAuto.CheckedChanged += (s, e) => { if (rAuto.Checked) { none = false; ChoiceChanged(); } };
            rOnly.CheckedChanged += (s, e) => { if (rOnly.Checked) { none = false; ChoiceChanged(); } };
            UpdateState();
        }

        void ChoiceChanged()
        {
            UpdateState();
            RaiseChanged();
        }

        void UpdateState()
        {
            pick.Enabled = clear.Enabled = rOnly.Checked;
            // For example, no picks give "nothing picked yet" and three give "3 picked (shown
            // orange)"; under Automatic the label is blank.
            count.Text = rOnly.Checked
                ? (ids.Count == 0 ? "nothing picked yet" : ids.Count + " picked (shown orange)") : "";
        }

        public override Control Control { get { return panel; } }
        public override bool ShowsVaries { get { return StartedVaries && none; } }

        // "Only the members/nodes I pick" with nothing picked has no meaning.
        public bool IsIncomplete { get { return rOnly.Checked && ids.Count == 0; } }

        /// <summary>
        /// Under Only this returns the field's own list rather than a copy; otherwise a new empty
        /// list.
        /// </summary>
        public IList<Guid> Ids { get { return rOnly.Checked ? ids : new List<Guid>(); } }

        public override string Value
        {
            get
            {
                // Varies, Automatic and Only-with-no-picks all store an empty string, so an empty
                // Only choice saves the same as Automatic.
                if (none || !rOnly.Checked || ids.Count == 0) return "";
                List<string> parts = new List<string>();
                foreach (Guid g in ids) parts.Add(g.ToString());
                // Two picks give "guid1; guid2"; SetValue splits on ';' and trims each token, so
                // the text reads back to the same list.
                return string.Join("; ", parts.ToArray());
            }
        }

        public override void SetValue(string value)
        {
            ids.Clear();
            none = false;
            // Tokens that are not GUIDs are skipped and repeated GUIDs are kept once, so text with
            // no valid GUID selects Automatic.
            foreach (string token in (value ?? "").Split(';'))
            {
                Guid g;
                if (Guid.TryParse(token.Trim(), out g) && !ids.Contains(g)) ids.Add(g);
            }
            // The list is filled before the radio changes, so the CheckedChanged handler already
            // sees the new count.
            if (ids.Count > 0) rOnly.Checked = true;
            else rAuto.Checked = true;
            // Needed when the chosen radio was already checked and so raised no event.
            UpdateState();
        }

        protected override void SetVaries()
        {
            none = true;
            // With both options off, UpdateState disables Pick and Clear.
            rAuto.Checked = false;
            rOnly.Checked = false;
            UpdateState();
        }

        public void AddPicked(IEnumerable<Guid> picked)
        {
            // New picks are appended to the existing ones, with duplicates skipped.
            foreach (Guid g in picked) if (!ids.Contains(g)) ids.Add(g);
            // If Only was not checked yet, its handler refreshes the state and raises a change
            // before Assign runs.
            rOnly.Checked = true;
            UpdateState();
            // Assign is given the serialized GUID list.
            Assign(Value);
        }
    }

    // Draws the panel outline, the span arrows and the targeted objects into the
    // active Rhino view - ordinary geometry in a conduit, nothing in the document.
    public class PanelPreview : Rhino.Display.DisplayConduit
    {
        static readonly System.Drawing.Color SpanColor = System.Drawing.Color.FromArgb(0, 110, 220);
        /// <summary>
        /// Orange targets match the "shown orange" text in TargetsField.
        /// </summary>
        static readonly System.Drawing.Color TargetColor = System.Drawing.Color.FromArgb(240, 120, 0);
        readonly RhinoDoc doc;
        /// <summary>
        /// One point list per outline; one panel object may contribute several outlines.
        /// </summary>
        readonly List<List<Point3d>> outlines = new List<List<Point3d>>();
        readonly List<GeometryBase> targets = new List<GeometryBase>();
        public string SpanValue;

        public PanelPreview(RhinoDoc doc, IEnumerable<RhinoObject> panels)
        {
            this.doc = doc;
            // 0.001 is used as the tolerance when there is no document.
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;
            foreach (RhinoObject o in panels) outlines.AddRange(Loads.SpanTools.Outlines(o, tol));
        }

        public void SetTargets(IEnumerable<Guid> ids)
        {
            targets.Clear();
            // Without a document no targets are drawn, and ids that no longer resolve to an object
            // are skipped.
            if (doc == null || ids == null) return;
            foreach (Guid id in ids)
            {
                RhinoObject ro = doc.Objects.FindId(id);
                if (ro != null && ro.Geometry != null) targets.Add(ro.Geometry);
            }
        }

        public void Refresh()
        {
            // The conduit draws only during a redraw, so this is called after SpanValue or the
            // targets change.
            if (doc != null) doc.Views.Redraw();
        }

        protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
        {
            // Adds the outlines to the view's bounding box so they are not clipped; target
            // geometry is not added.
            foreach (List<Point3d> o in outlines)
                e.IncludeBoundingBox(new BoundingBox(o));
        }

        protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
        {
            // A null SpanValue, which PreviewValue gives for Varies, draws no arrows; an empty
            // string still goes to Resolve.
            if (SpanValue != null)
            {
                foreach (List<Point3d> outline in outlines)
                {
                    Vector3d dir;
                    // Outlines whose value cannot be resolved to a direction get no arrow.
                    if (!Loads.SpanTools.Resolve(SpanValue, outline, out dir)) continue;
                    BoundingBox bb = new BoundingBox(outline);
                    Point3d c = bb.Center;
                    // Half the arrow length is 0.3 of the larger plan extent: a 10 x 4 panel gives
                    // 3, an arrow 6 long through the centre.
                    double span = 0.3 * Math.Max(bb.Diagonal.X, bb.Diagonal.Y);
                    Line l = new Line(c - dir * span, c + dir * span);
                    e.Display.DrawArrow(l, SpanColor);
                    // A second arrow in the reverse direction makes the line double-headed.
                    e.Display.DrawArrow(new Line(l.To, l.From), SpanColor);
                    // The label sits 15 percent of the half length from the centre along the span,
                    // 0.45 in the 10 x 4 example.
                    e.Display.Draw2dText("span", SpanColor, c + dir * span * 0.15, true, 14);
                }
            }
            foreach (GeometryBase g in targets)
            {
                Curve c = g as Curve;
                // Curves are drawn 5 pixels thick and points as round dots of size 9; other
                // geometry types are not drawn.
                if (c != null) e.Display.DrawCurve(c, TargetColor, 5);
                else if (g is Rhino.Geometry.Point pt) e.Display.DrawPoint(pt.Location,
                    Rhino.Display.PointStyle.RoundActivePoint, 9, TargetColor);
            }
        }
    }

    // ------------------------------------------------------------------ forms

    // Parameters of an AxEdgeHinge: the six stiffnesses in the edge local system.
    public class EdgeHingeForm : Form
    {
        readonly RadioButton rAllRot, rAboutEdge, rSemi, rCustom;
        readonly CueTextBox semi, custom;
        /// <summary>
        /// Set only when Create passes validation, otherwise it stays null.
        /// </summary>
        public string Stiffness { get; private set; }

        const string Rigid = "1e10";

        public EdgeHingeForm(int edgeCount, string domainSummary)
        {
            Theme.Dialog(this, "AxEdgeHinge - edge hinge", new Size(640, 470));
            MinimumSize = new Size(560, 430);

            FieldPage page = new FieldPage();
            page.Section("What is released along the edge");
            rAboutEdge = Radio("Line hinge - free rotation about the edge only (typical slab-on-wall hinge)", true);
            rAllRot = Radio("All rotations free, translations fixed", false);
            rSemi = Radio("Semi-rigid rotation about the edge:", false);
            rCustom = Radio("Custom - 6 stiffnesses", false);
            semi = new CueTextBox { Width = 140, Cue = "kNm/rad/m e.g. 5000", Enabled = false };
            // The default custom text is the same six values as the line-hinge option.
            custom = new CueTextBox { Width = 320, Text = "1e10,1e10,1e10,0,1e10,1e10",
                Cue = "kx, ky, kz, kxx, kyy, kzz", Enabled = false };

            TableLayoutPanel opts = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
                Dock = DockStyle.Fill, Margin = new Padding(0) };
            opts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            opts.Controls.Add(rAboutEdge, 0, 0); opts.SetColumnSpan(rAboutEdge, 2);
            opts.Controls.Add(rAllRot, 0, 1); opts.SetColumnSpan(rAllRot, 2);
            opts.Controls.Add(rSemi, 0, 2); opts.Controls.Add(semi, 1, 2);
            opts.Controls.Add(rCustom, 0, 3); opts.Controls.Add(custom, 1, 3);
            page.AddWide(opts);
            page.AddWide(Theme.Hint("Edge local system: x along the edge. 1e10 = rigid, 0 = free. "
                + "Translations kN/m/m, rotations kNm/rad/m."));

            page.Section("Summary");
            page.AddWide(new Label { AutoSize = true, MaximumSize = new Size(560, 0),
                Text = string.Format("{0} hinge line(s) will be created on layer AxLayer::AxLine::EdgeHinge.\r\n"
                    + "Released domains: {1}.", edgeCount, domainSummary) });

            // Each text box is enabled only while its own option is checked.
            foreach (RadioButton r in new[] { rAboutEdge, rAllRot, rSemi, rCustom })
                r.CheckedChanged += (s, e) => {
                    semi.Enabled = rSemi.Checked;
                    custom.Enabled = rCustom.Checked;
                };

            Button create, close;
            Panel buttons = Theme.Buttons(this, "Create", out create, out close);
            create.DialogResult = DialogResult.None;   // Ok_Click closes the form only once the input passes
            create.Click += Ok_Click;

            Controls.Add(page);
            Controls.Add(Theme.Header("Edge hinge", "Release domains along the selected edges"));
            Controls.Add(Theme.Separator());
            Controls.Add(buttons);
        }

        static RadioButton Radio(string text, bool on)
        {
            return new RadioButton { Text = text, AutoSize = true, Checked = on,
                Margin = new Padding(0, 4, 8, 4) };
        }

        void Ok_Click(object sender, EventArgs e)
        {
            // The order is kx, ky, kz, kxx, kyy, kzz in the edge system, so a zero in the fourth
            // place frees the rotation about the edge axis x.
            if (rAboutEdge.Checked) Stiffness = "1e10,1e10,1e10,0,1e10,1e10";
            else if (rAllRot.Checked) Stiffness = "1e10,1e10,1e10,0,0,0";
            else if (rSemi.Checked)
            {
                double r;
                // A comma is turned into a point before an invariant-culture parse, so "5000,5"
                // reads as 5000.5; negative values are rejected.
                if (!double.TryParse(semi.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out r) || r < 0)
                {
                    MessageBox.Show(this, "Enter the rotational stiffness as a number (kNm/rad per metre).", Text);
                    // Keeps the dialog open so the value can be corrected.
                    DialogResult = DialogResult.None;
                    return;
                }
                // The round-trip format gives, for 5000, "1e10,1e10,1e10,5000,1e10,1e10".
                Stiffness = "1e10,1e10,1e10," + r.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",1e10,1e10";
            }
            else
            {
                string s = custom.Text.Trim();
                // Only the count of numbers is checked; the text is stored exactly as typed.
                if (LineAttrForm.CountNumbers(s) != 6)
                {
                    MessageBox.Show(this, "Custom stiffness needs 6 comma-separated numbers.", Text);
                    DialogResult = DialogResult.None;
                    return;
                }
                Stiffness = s;
            }
            // Setting OK here closes the modal dialog, since the Create button's own DialogResult
            // is None.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Node attribute dialog: a Support page with the support and part names, and a Loads page with
    /// the nodal load grid.
    /// </summary>
    public class PointAttrForm : AttrFormBase
    {
        /// <summary>
        /// The keys of the two single-value fields, kept apart from FamilyKeys, which lists the
        /// load grid's key.
        /// </summary>
        public static readonly string[] ScalarKeys = { "Ax_Support", "Ax_Parts" };
        public static readonly string[] FamilyKeys = { "Ax_NodalLoad" };

        readonly SupportField support;
        readonly TextField parts;

        public PointAttrForm(SelectionState state, AxLibrary library, RhinoDoc doc)
            : base("AxPoint - node attributes",
                   state.Count == 1 ? "1 point selected" : state.Count + " points selected",
                   state, library, doc, new Size(780, 520))
        {
            // Points have no type, so the type strip is hidden.
            TypeStrip.Visible = false;

            FieldPage supportPage = new FieldPage();
            supportPage.Section("Nodal support");
            support = Track(new SupportField(false));
            supportPage.Add("Support", support.Control,
                "A point becomes an AxisVM node. A point lying on a member is connected to it automatically on import.");
            supportPage.Section("AxisVM parts");
            parts = Track(new TextField("Ax_Parts", "e.g. Column bases"));
            supportPage.Add("Parts", parts.Control, "Semicolon-separated part names.");
            AddPage("Support", supportPage);

            // One grid row per nodal load, stored under Ax_NodalLoad.
            LoadGrid loads = Grid(LoadKind.Nodal, "Ax_NodalLoad", "Nodal loads",
                "One row per load in global directions - add a row per load case (Duplicate moves to the next case).");
            AddPage("Loads", loads);

            // The fields are filled from the selection only after the pages are built.
            support.Load(State.Get("Ax_Support"), "", false);
            parts.Load(State.Get("Ax_Parts"), "", false);
        }
    }
}
