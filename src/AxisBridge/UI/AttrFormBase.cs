/*
 * Dialog base for editing attributes of selected objects. Subclasses register fields and load
 * grids through Track, TypeField, MaterialField, SectionField and Grid, add pages with AddPage,
 * and call ShowPages to show only the pages that apply. Opening the library runs a nested
 * LibraryForm; accepting it replaces Library, sets LibraryChanged and refreshes every material,
 * section and load-case list. Viewport picks are stored as a closure in PendingPick, and the
 * form's DialogResult is set to Retry. Apply validates the input, collects every field and grid
 * into one AttrEdit, and adds any newly used names to the library before closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AxisBridge.Attributes;
using AxisBridge.Library;
using AxisBridge.Loads;
using Rhino;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Point = System.Drawing.Point;

namespace AxisBridge.UI
{
    public abstract class AttrFormBase : Form
    {
        /// <summary>
        /// Starts as the library passed in. It is replaced by the dialog's result when the library
        /// is edited, and it is extended by the Ensure calls in Apply, so reading it after the form
        /// closes gives the library to keep.
        /// </summary>
        public AxLibrary Library { get; private set; }
        /// <summary>
        /// Set when the library dialog is accepted or when Apply adds a missing name. Nothing in
        /// this class resets it.
        /// </summary>
        public bool LibraryChanged { get; private set; }

        /// <summary>
        /// Supplies the selection count, each load family's current rows and the load-case names
        /// already used in the model.
        /// </summary>
        protected readonly SelectionState State;
        protected readonly RhinoDoc Doc;
        protected readonly TabControl Tabs;

        /// <summary>
        /// Every field registered through Track. Apply calls Collect on each one in registration
        /// order.
        /// </summary>
        protected readonly List<Field> Fields = new List<Field>();
        protected readonly List<LoadGrid> Grids = new List<LoadGrid>();
        protected readonly Panel TypeStrip;
        /// <summary>
        /// Every page ever added, in add order. ShowPages rebuilds the tab strip from this list, so
        /// hidden pages come back in their original position.
        /// </summary>
        readonly List<TabPage> allPages = new List<TabPage>();
        /// <summary>
        /// Only these fields, with sectionFields below, get new item lists when the library
        /// changes.
        /// </summary>
        readonly List<ComboField> materialFields = new List<ComboField>();
        readonly List<ComboField> sectionFields = new List<ComboField>();

        /// <summary>
        /// Null until Apply passes validation.
        /// </summary>
        public AttrEdit Result { get; private set; }

        /// <summary>When a page asks to select objects in the viewport, the form closes ("Retry") and
        /// leaves this action to be run against the document.</summary>
        public Action<RhinoDoc> PendingPick { get; set; }

        /// <summary>The selection being edited.</summary>
        public IList<Rhino.DocObjects.RhinoObject> Objects { get; set; }

        protected AttrFormBase(string title, string subtitle, SelectionState state, AxLibrary library, RhinoDoc doc, Size size)
        {
            State = state;
            Library = library;
            Doc = doc;
            Theme.Dialog(this, title, size);

            Tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            TypeStrip = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(14, 10, 14, 6) };

            // With more than one object selected, the footer hint explains that untouched fields
            // keep each object's own value.
            var panel = Theme.Buttons(this, "Apply", out Button ok, out Button cancel,
                state.Count > 1 ? "Only the fields you change are written; everything shown as \u2039varies\u203A keeps each object's own value." : null);
            ok.DialogResult = DialogResult.None;   // Apply closes the form only once the input passes
            ok.Click += (s, e) => Apply();

            // Tabs is added first because WinForms docks the last-added control first. The
            // fill-docked tab control therefore takes the space the other docked controls leave.
            Controls.Add(Tabs);
            Controls.Add(TypeStrip);
            Controls.Add(Theme.Header(title, subtitle));
            Controls.Add(Theme.Separator());
            Controls.Add(panel);
        }

        /// <summary>
        /// Returns the same field so a subclass can register it and keep a reference in one
        /// expression.
        /// </summary>
        protected T Track<T>(T f) where T : Field
        {
            Fields.Add(f);
            return f;
        }

        protected TabPage AddPage(string title, Control content)
        {
            var page = new TabPage(title) { Padding = new Padding(4), UseVisualStyleBackColor = true };
            page.Controls.Add(content);
            allPages.Add(page);
            Tabs.TabPages.Add(page);
            return page;
        }

        /// <summary>Show only the pages that apply to what is selected, keeping the current tab when
        /// it is still visible.</summary>
        protected void ShowPages(ICollection<TabPage> visible)
        {
            // Clearing TabPages loses the selection, so the current tab is remembered first. If
            // that tab is now hidden, the control keeps its default selection.
            var keep = Tabs.SelectedTab;
            Tabs.SuspendLayout();
            Tabs.TabPages.Clear();
            // Iterating allPages instead of the visible collection keeps the original page order,
            // whatever order visible is in.
            foreach (var page in allPages)
                if (visible.Contains(page))
                    Tabs.TabPages.Add(page);
            if (keep != null && Tabs.TabPages.Contains(keep))
                Tabs.SelectedTab = keep;
            Tabs.ResumeLayout();
        }

        /// <summary>
        /// Labels and values are paired by index, so labels needs at least as many entries as
        /// values. Each item is a label-to-value pair. The combo is non-editable and placed at a
        /// fixed position in TypeStrip beside its label instead of being docked.
        /// </summary>
        protected ComboField TypeField(string key, string[] values, string[] labels, string label)
        {
            var f = new ComboField(key, false);
            var items = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < values.Length; i++)
                items.Add(new KeyValuePair<string, string>(labels[i], values[i]));
            f.SetItems(items);
            f.Combo.Dock = DockStyle.None;
            f.Combo.Width = 330;
            f.Combo.Font = Theme.Bold;
            f.Combo.Location = new Point(130, 10);
            TypeStrip.Controls.Add(new Label { Text = label, Font = Theme.Bold, AutoSize = true, Location = new Point(14, 14) });
            TypeStrip.Controls.Add(f.Combo);
            return Track(f);
        }

        /// <summary>Material/section fields hook the library dropdowns and a manage button.</summary>
        protected ComboField MaterialField(out Button libButton)
        {
            // The combo is editable, so a name can be typed that is not in the library. Apply then
            // adds it with EnsureMaterial.
            var f = Track(new ComboField("Ax_Material", editable: true));
            f.SetItems(Library.MaterialNames());
            materialFields.Add(f);
            libButton = LibraryButton(LibraryForm.TabMaterials);
            return f;
        }

        protected ComboField SectionField(out Button libButton)
        {
            // Editable like the material field. Apply splits its value on ';' and ensures each
            // section name separately.
            var f = Track(new ComboField("Ax_Section", editable: true));
            f.SetItems(Library.SectionNames());
            sectionFields.Add(f);
            libButton = LibraryButton(LibraryForm.TabSections);
            return f;
        }

        Button LibraryButton(int tab)
        {
            var b = new Button { Text = "Library...", AutoSize = true, Height = 25 };
            b.Click += (s, e) => OpenLibrary(tab);
            return b;
        }

        protected LoadGrid Grid(LoadKind kind, string familyKey, string title, string help)
        {
            var g = new LoadGrid(kind, familyKey, title, help);
            // Rows come from the selection's current state for this family, and the case dropdown
            // lists the library cases plus the cases already used in the model.
            g.LoadRows(State.GetFamilyState(familyKey), State.GetFamily(familyKey), CaseNames());
            g.ManageCasesRequested += grid => OpenLibrary(LibraryForm.TabLoadCases);
            // The row index travels into the pending pick, so the picked point is written back to
            // the same row of the same grid.
            g.PickRequested += (grid, row) => RequestPointPick(grid, row);
            Grids.Add(g);
            return g;
        }

        List<string> CaseNames()
        {
            // Library cases come first, then names the model already uses. Duplicates are not
            // removed here.
            var names = Library.LoadCaseNames();
            names.AddRange(State.UsedLoadCases);   // names already used in this model even if not yet declared
            return names;
        }

        void RequestPointPick(LoadGrid grid, int row)
        {
            // Any pick result other than a point leaves the row unchanged.
            PendingPick = doc =>
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("Pick the location of the point load");
                if (gp.Get() == Rhino.Input.GetResult.Point)
                {
                    var p = gp.Point();
                    grid.SetPickedPoint(row, p.X, p.Y, p.Z);
                }
            };
            DialogResult = DialogResult.Retry;
        }

        /// <summary>Surface loads: pick the slabs/walls in the viewport.</summary>
        protected void RequestSurfacePick(string prompt, Action<List<Guid>> onPicked)
        {
            // Curves are accepted along with surfaces and breps.
            RequestPick(prompt, Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep, onPicked);
        }

        /// <summary>Wind/snow direction: two points, exactly like picking a point in the viewport
        /// (Rhino's rubber band guides the second point from the first).</summary>
        protected void RequestDirectionPick(string prompt, Action<Vector3d> onPicked)
        {
            PendingPick = doc =>
            {
                var first = new GetPoint();
                first.SetCommandPrompt(prompt + " - start point");
                if (first.Get() != Rhino.Input.GetResult.Point) return;
                var start = first.Point();

                var second = new GetPoint();
                second.SetCommandPrompt(prompt + " - end point");
                second.SetBasePoint(start, true);
                second.DrawLineFromPoint(start, true);
                if (second.Get() != Rhino.Input.GetResult.Point) return;

                // The vector is end minus start and is not normalised. For example, start (0,0,0)
                // and end (10,5,0) give (10,5,0) in model units. If either pick is cancelled,
                // onPicked is never called.
                onPicked(second.Point() - start);
            };
            DialogResult = DialogResult.Retry;
        }

        /// <summary>Defers an object pick in the viewport: the form closes ("Retry") and the pending
        /// action collects the picked object ids.</summary>
        protected void RequestPick(string prompt, Rhino.DocObjects.ObjectType filter, Action<List<Guid>> onPicked)
        {
            PendingPick = doc =>
            {
                var go = new GetObject();
                go.SetCommandPrompt(prompt);
                go.GeometryFilter = filter;
                // Preselected objects are not taken, so the user always picks in the viewport. The
                // existing selection is kept during the post-selection. GetMultiple(1, 0) needs at
                // least one object and sets no upper limit.
                go.EnablePreSelect(false, true);
                go.DeselectAllBeforePostSelect = false;
                if (go.GetMultiple(1, 0) != Rhino.Input.GetResult.Object) return;
                var ids = new List<Guid>();
                for (int i = 0; i < go.ObjectCount; i++)
                    ids.Add(go.Object(i).ObjectId);
                onPicked(ids);
            };
            DialogResult = DialogResult.Retry;
        }

        protected void OpenLibrary(int tab)
        {
            // If the dialog is cancelled, Library and every list stay as they were. On OK, the
            // dialog's newly built library replaces the current one.
            using (var dlg = new LibraryForm(Library, tab))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Library = dlg.Result;
                LibraryChanged = true;
                RefreshLibraryLists();
            }
        }

        void RefreshLibraryLists()
        {
            foreach (var f in materialFields)
                f.SetItems(Library.MaterialNames());
            foreach (var f in sectionFields)
                f.SetItems(Library.SectionNames());
            foreach (var g in Grids)
                g.SetCases(CaseNames());
        }

        /// <summary>
        /// Subclasses return a message to block Apply. Null means the input is accepted.
        /// </summary>
        protected virtual string ValidateInput() => null;

        void Apply()
        {
            // On a validation error the form stays open, DialogResult returns to None and Result
            // keeps its previous value.
            var error = ValidateInput();
            if (error != null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            var edit = new AttrEdit();
            // Fields are collected first, then grids, all into the same AttrEdit.
            foreach (var f in Fields) f.Collect(edit);
            foreach (var g in Grids)
            {
                g.Collect(edit);
                // Only grids the user has touched add their case names to the library. Untouched
                // grids still collect, but they register no cases.
                if (!g.Touched) continue;
                foreach (var name in g.UsedCases())
                    if (Library.EnsureLoadCase(name)) LibraryChanged = true;
            }
            // A staged material/section is added to the library when it is not there yet.
            if (edit.Scalars.TryGetValue("Ax_Material", out var mat)
                && Library.EnsureMaterial(mat))
                LibraryChanged = true;
            // A section value may hold several names. For example, "IPE300;HEA200" ensures two
            // entries, and LibraryChanged is set if either was missing.
            if (edit.Scalars.TryGetValue("Ax_Section", out var sec))
                foreach (var n in sec.Split(';'))
                    if (Library.EnsureSection(n)) LibraryChanged = true;
            Result = edit;
            DialogResult = DialogResult.OK;
        }

        /// <summary>Document unit value for a metre-length label.</summary>
        protected string DocLength(double metres)
        {
            // Without a document the scale is 1000, which is millimetres and matches the "mm"
            // fallback of DocUnitName. For example, 0.25 m in a millimetre document gives "250".
            // The invariant culture keeps a dot as the separator, with up to four decimals.
            double s = Doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, Doc.ModelUnitSystem) : 1000;
            return (metres * s).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        protected string DocUnitName => Doc != null ? Doc.GetUnitSystemName(true, false, false, true) : "mm";

        /// <summary>
        /// The hint wraps at 600 px because MaximumSize caps the width and leaves the height free.
        /// </summary>
        protected static Control Note(string text)
        {
            var l = Theme.Hint(text);
            l.Font = Theme.Body;
            l.Margin = new Padding(12);
            l.MaximumSize = new Size(600, 0);
            return new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), Controls = { l } };
        }
    }
}
