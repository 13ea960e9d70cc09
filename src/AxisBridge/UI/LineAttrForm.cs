/*
 * Builds a tabbed WinForms dialog for the member attributes of the selected curves, loading each
 * field from the SelectionState with defaults picked by the effective element type. Changing the
 * type first swaps the material, section, stiffness, coupling and release defaults, then shows
 * only the tabs and rows that type uses. When the selection disagrees on type, CurrentType is
 * null, no defaults change and everything is shown. ValidateInput checks the six-value stiffness
 * and coupling strings with CountNumbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AxisBridge.Attributes;
using AxisBridge.Library;
using AxisBridge.Loads;
using Rhino;

namespace AxisBridge.UI
{
    /// <summary>
    /// Edit the member attributes of one or more AxLines. Type-specific pages (Spring / link,
    /// Support) are shown when they apply; mixed states appear as <c>&lt;varies&gt;</c>.
    /// </summary>
    public class LineAttrForm : AttrFormBase
    {
        /// <summary>
        /// Attribute keys edited as single values; each one matches a key read in LoadFields.
        /// </summary>
        public static readonly string[] ScalarKeys =
        {
            "Ax_Type", "Ax_Material", "Ax_Section", "Ax_Release", "Ax_LocalAxis",
            "Ax_Eccentricity", "Ax_Stiffness", "Ax_CoupledDOF", "Ax_HingeDomains",
            "Ax_Support", "Ax_Parts"
        };
        /// <summary>
        /// Keys of the multi-row load attributes, one per load grid on the Loads tab.
        /// </summary>
        public static readonly string[] FamilyKeys = { "Ax_PointLoad", "Ax_DistLoad" };

        /// <summary>
        /// Per-type material defaults. Types missing here get an empty default through Lookup, and
        /// SwapDefault leaves their field unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultMaterial = new Dictionary<string, string>
        {
            { "Beam", "S355" }, { "Rib", "C30/37" }, { "Truss", "S355" }
        };

        /// <summary>
        /// Per-type section defaults. SwapDefault treats any value in this table as a replaceable
        /// default rather than user input.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultSection = new Dictionary<string, string>
        {
            { "Beam", "IPE300" }, { "Rib", "300x500" }, { "Truss", "CHS168.3x8" }
        };

        /// <summary>
        /// Order kx, ky, kz, kxx, kyy, kzz: stiff translations and free rotations (0).
        /// </summary>
        private const string DefaultStiffness = "1e6,1e6,1e6,0,0,0";
        /// <summary>
        /// All six degrees of freedom coupled.
        /// </summary>
        private const string DefaultCoupled = "1,1,1,1,1,1";

        private readonly ComboField type, material, section;
        private readonly ReleaseField release;
        private readonly TextField localAxis, eccentricity, stiffness, coupled, hingeDomains;
        private readonly SupportField support;
        private readonly TextField parts;
        private readonly TabPage pageMember, pageLink, pageSupport, pageLoads, pageParts;
        private readonly FieldPage.Row rowRelease, rowAxis, rowEcc, rowStiff, rowCoupled, rowHinge;
        private readonly FieldPage.Row rowRigidNote, rowSpringNote;

        public LineAttrForm(SelectionState state, AxLibrary library, RhinoDoc doc)
            : base("AxLine - member attributes",
                state.Count == 1 ? "1 curve selected" : state.Count + " curves selected", state, library,
                doc, new Size(860, 640))
        {
            type = TypeField("Ax_Type", AxSchema.LineTypes, AxSchema.LineTypeLabels, "Element type");

            FieldPage member = new FieldPage();
            member.Section("Profile");
            Button pickMat;
            material = MaterialField(out pickMat);
            member.Add("Material", material.Control,
                "From the document library, or type an AxisVM catalog name (S355, C30/37, GL24h).", pickMat);

            Button pickSec;
            section = SectionField(out pickSec);
            member.Add("Cross-section", section.Control,
                "Library name, catalog profile (IPE300, HEA200) or b x h in mm (300x500). Tapered: \"HEA200; HEA300\".",
                pickSec);

            member.Section("Connections and orientation");
            release = Track(new ReleaseField());
            rowRelease = member.Add("End releases", release.Control);
            localAxis = Track(new TextField("Ax_LocalAxis", "Auto"));
            rowAxis = member.Add("Local z reference", localAxis.Control,
                "Blank = AxisVM automatic orientation, or a direction vector, e.g. 0,0,1.");
            eccentricity = Track(new TextField("Ax_Eccentricity", "none"));
            rowEcc = member.Add("Eccentricity", eccentricity.Control,
                "Offset ex,ey,ez in " + DocUnitName + " (one value for both ends, or start=..; end=..).");
            pageMember = AddPage("Member", member);

            FieldPage link = new FieldPage();
            link.Section("Spring, link and edge hinge");
            rowSpringNote = link.AddWide(Theme.Hint(
                "Spring element between the two curve end points (global directions)."));
            stiffness = Track(new TextField("Ax_Stiffness", "kx, ky, kz, kxx, kyy, kzz"));
            rowStiff = link.Add("Stiffness", stiffness.Control,
                "6 values: kN/m for translations, kNm/rad for rotations (edge hinge: per metre). 0 = free.");
            coupled = Track(new TextField("Ax_CoupledDOF", "x, y, z, xx, yy, zz"));
            rowCoupled = link.Add("Coupled DOFs", coupled.Control,
                "6 flags, 1 = coupled (rigid), 0 = free. E.g. 1,1,1,0,0,0 couples translations only.");
            hingeDomains = Track(new TextField("Ax_HingeDomains", "Auto - every domain sharing this edge"));
            Button pickHinge = new Button
            {
                Text = "Pick...", AutoSize = true, Height = 25
            };
            // Picked surfaces are stored as their id strings joined by "; ", replacing whatever
            // the field held before.
            pickHinge.Click += (s, e) => RequestSurfacePick(
                "Select the domains this edge hinge releases (Enter when done)", ids =>
                {
                    List<string> names = new List<string>();
                    foreach (Guid id in ids)
                        names.Add(id.ToString());
                    hingeDomains.Assign(string.Join("; ", names.ToArray()));
                });
            rowHinge = link.Add("Hinged domains", hingeDomains.Control,
                "Leave blank to release every domain whose edge runs along this line, or Pick specific surfaces.",
                pickHinge);
            rowRigidNote = link.AddWide(Theme.Hint(
                "A rigid link is created as an AxisVM rigid body: both end nodes move together as one rigid element. " +
                "It needs no further input."));
            pageLink = AddPage("Spring / link", link);

            FieldPage supportPage = new FieldPage();
            supportPage.Section("Line support");
            support = Track(new SupportField(true));
            supportPage.Add("Support", support.Control,
                "Creates an AxisVM line (edge) support along the whole curve, e.g. the bottom edge of a wall.");
            pageSupport = AddPage("Support", supportPage);

            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6
            };
            LoadGrid dist = Grid(LoadKind.MemberDist, "Ax_DistLoad", "Distributed loads",
                "One row per load. Positions: ratio 0..1 along the curve, or length in " + DocUnitName +
                " from the curve start. Leave the 'end' cells blank for a uniform load.");
            LoadGrid point = Grid(LoadKind.MemberPoint, "Ax_PointLoad", "Point loads",
                "One row per load, e.g. the same load in Dead and Live = two rows (use Duplicate).");
            split.Panel1.Controls.Add(dist);
            split.Panel2.Controls.Add(point);
            pageLoads = AddPage("Loads", split);
            Shown += (s, e) =>
            {
                // The splitter is sized once the form is shown and has its real height; for
                // example, 500 px gives 250 px per pane. A setter exception leaves the default
                // split.
                try { split.SplitterDistance = split.Height / 2; } catch { }
            };

            FieldPage partsPage = new FieldPage();
            partsPage.Section("AxisVM parts");
            parts = Track(new TextField("Ax_Parts", "e.g. Level 2; Steel framing"));
            partsPage.Add("Parts", parts.Control,
                "Semicolon-separated part names. The element is added to every named part.");
            pageParts = AddPage("Parts", partsPage);

            // Loaded before the type Changed handler is attached, so the initial load does not
            // swap any defaults.
            LoadFields();
            // Defaults are swapped before visibility changes, so newly shown rows already hold the
            // new type's values.
            type.Changed += (s, e) => { ApplyTypeDefaults(); UpdateVisibility(); };
            UpdateVisibility();
        }

        // --- state

        private string CurrentType
        {
            get { return type.ShowsVaries ? null : type.Value; }
        }

        private void LoadFields()
        {
            FieldState ts = State.Get("Ax_Type");
            // With a uniform type, the normalized name is used, falling back to Beam; any mixed or
            // absent state also uses Beam.
            string effective = ts.Kind == FieldStateKind.Same
                ? (AxSchema.NormalizeLineType(ts.Value) ?? "Beam") : "Beam";
            bool isNew = ts.Kind == FieldStateKind.AbsentAll;
            type.Load(ts.Kind == FieldStateKind.Same ? FieldState.Of(effective) : ts, "Beam", isNew);

            material.Load(State.Get("Ax_Material"), Lookup(DefaultMaterial, effective), isNew);
            section.Load(State.Get("Ax_Section"), Lookup(DefaultSection, effective), isNew);
            // Trusses default to no end releases and every other type defaults to "fix", matching
            // ApplyTypeDefaults, which clears releases for Truss.
            release.Load(State.Get("Ax_Release"), effective == "Truss" ? "" : "fix", isNew);
            localAxis.Load(State.Get("Ax_LocalAxis"), "", isNew);
            eccentricity.Load(State.Get("Ax_Eccentricity"), "", isNew);
            // Only Spring and EdgeHinge get the stiffness default and only NodeLink gets the
            // coupling default; every other type loads an empty default.
            stiffness.Load(State.Get("Ax_Stiffness"),
                effective == "Spring" || effective == "EdgeHinge" ? DefaultStiffness : "", isNew);
            coupled.Load(State.Get("Ax_CoupledDOF"), effective == "NodeLink" ? DefaultCoupled : "", isNew);
            hingeDomains.Load(State.Get("Ax_HingeDomains"), "", isNew);
            support.Load(State.Get("Ax_Support"), "", isNew);
            parts.Load(State.Get("Ax_Parts"), "", isNew);
        }

        private static string Lookup(Dictionary<string, string> d, string key)
        {
            string v;
            // A null or unlisted key yields an empty string instead of throwing.
            return key != null && d.TryGetValue(key, out v) ? v : "";
        }

        /// <summary>
        /// Changing the element type swaps the profile / material defaults, but only where the
        /// field still carries a type default or is empty - a value the user typed is never overwritten.
        /// </summary>
        private void ApplyTypeDefaults()
        {
            // With a mixed type, no defaults are touched.
            string t = CurrentType;
            if (t == null)
                return;

            SwapDefault(material, DefaultMaterial, t);
            SwapDefault(section, DefaultSection, t);

            if (t == "Spring" || t == "EdgeHinge")
            {
                // An empty field receives the default. An untouched, non-empty field is
                // re-assigned its current value, and a value the user typed is kept.
                if (!stiffness.ShowsVaries && (stiffness.Value.Length == 0 || !stiffness.Touched))
                    stiffness.Assign(stiffness.Value.Length == 0 ? DefaultStiffness : stiffness.Value);
            }
            if (t == "NodeLink")
            {
                if (!coupled.ShowsVaries && (coupled.Value.Length == 0 || !coupled.Touched))
                    coupled.Assign(coupled.Value.Length == 0 ? DefaultCoupled : coupled.Value);
            }
            if (t == "Beam" || t == "Rib" || t == "Truss")
            {
                if (!material.ShowsVaries && !material.Touched && material.Value.Length > 0)
                    material.Assign(material.Value);
                if (!section.ShowsVaries && !section.Touched && section.Value.Length > 0)
                    section.Assign(section.Value);
            }
            // Unlike the other fields, the release is cleared for Truss even if it was edited;
            // only a varies state is spared.
            if (t == "Truss" && !release.ShowsVaries)
                release.Assign("");
        }

        private static void SwapDefault(ComboField f, Dictionary<string, string> defaults, string type)
        {
            if (f.ShowsVaries)
                return;
            string n;
            if (!defaults.TryGetValue(type, out n))
                return;
            string current = f.Value;
            // The field is replaced only when it is empty or equal to any type's default. For
            // example, going from Beam to Rib turns S355 into C30/37 and IPE300 into 300x500,
            // while a typed "S275" stays.
            if (current.Length == 0 || defaults.ContainsValue(current))
                f.Assign(n);
        }

        private void UpdateVisibility()
        {
            string t = CurrentType;
            bool mixed = t == null;
            // Truss counts as a member but not as a 3D member, so it gets the Member tab without
            // releases, axis or eccentricity rows, and it gets no Loads tab.
            bool isMember = mixed || t == "Beam" || t == "Rib" || t == "Truss";
            bool member3D = mixed || t == "Beam" || t == "Rib";
            bool isSpring = mixed || t == "Spring";
            bool isHinge = mixed || t == "EdgeHinge";
            bool isLink = mixed || t == "NodeLink";
            bool isRigid = mixed || t == "RigidLink";

            rowRelease.Visible = member3D;
            rowAxis.Visible = member3D;
            rowEcc.Visible = member3D;

            rowSpringNote.Visible = isSpring;
            rowStiff.Visible = isSpring || isHinge;
            rowCoupled.Visible = isLink;
            rowHinge.Visible = isHinge;
            rowRigidNote.Visible = isRigid;

            List<TabPage> pages = new List<TabPage>();
            if (isMember)
                pages.Add(pageMember);
            // One Spring / link tab serves four types; the row flags above decide which rows
            // appear on it.
            if (isSpring || isHinge || isLink || isRigid)
                pages.Add(pageLink);
            // The Support tab is shown for Rib and Simple lines only, or when the type is mixed; a
            // Simple line sees just the Support and Parts tabs.
            if (mixed || t == "Rib" || t == "Simple")
                pages.Add(pageSupport);
            if (member3D)
                pages.Add(pageLoads);
            // Parts is the only tab shown for every type.
            pages.Add(pageParts);
            ShowPages(pages);
        }

        protected override string ValidateInput()
        {
            string t = CurrentType;
            // Checks run only for edited fields of the matching type, and the literal "-" is
            // exempt; for example, "1,1,1" counts 3 and is rejected.
            if ((t == "Spring" || t == "EdgeHinge") && stiffness.Touched &&
                stiffness.Value != "-" && CountNumbers(stiffness.Value) != 6)
                return "Stiffness needs 6 comma-separated numbers (kx, ky, kz, kxx, kyy, kzz).";
            if (t == "NodeLink" && coupled.Touched && coupled.Value != "-" &&
                CountNumbers(coupled.Value) != 6)
                return "Coupled DOFs needs 6 comma-separated flags (1 or 0).";
            return null;
        }

        /// <summary>
        /// Returns the number of comma-separated pieces only if every piece parses as a number,
        /// otherwise 0. For example, "1e6,1e6,1e6,0,0,0" gives 6 and "1;2" gives 0. With invariant
        /// parsing, a decimal comma such as "1,5" splits into two numbers.
        /// </summary>
        internal static int CountNumbers(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            string[] parts = s.Split(',');
            double d;
            foreach (string p in parts)   // a blank or non-numeric piece is no number: the count fails
                if (!double.TryParse(p.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) return 0;
            return parts.Length;
        }
    }
}
