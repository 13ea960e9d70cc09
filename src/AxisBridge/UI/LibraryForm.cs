/*
 * Dialog that edits materials, cross-sections and load cases in three grids, one per tab. The
 * constructor reads the source library only to fill the grids, and Page builds each tab with add,
 * preset and remove buttons. On section rows, RefreshSectionRow enables only the dimension cells
 * the chosen shape uses and rewrites the read-only description. Clicking OK sets Result to
 * Collect(), which builds a new AxLibrary from the rows. Collect trims names, drops blank ones,
 * auto-names sections and strips ';' and '=' from load-case names before Normalize.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AxisBridge.Library;

namespace AxisBridge.UI
{
    /// <summary>
    /// Manages the three name catalogs stored in the document: materials, cross-sections and load
    /// cases.
    /// </summary>
    public class LibraryForm : Form
    {
        /// <summary>
        /// These indices match the order the pages are added below. The constructor clamps
        /// initialTab into this range.
        /// </summary>
        public const int TabMaterials = 0, TabSections = 1, TabLoadCases = 2;

        public AxLibrary Result { get; private set; }

        /// <summary>
        /// Kept as fields because Collect and the section helpers read them after construction.
        /// </summary>
        readonly DataGridView gridMat, gridSec, gridLc;

        public LibraryForm(AxLibrary source, int initialTab)
        {
            Theme.Dialog(this, "AxisBridge library", new Size(760, 520));
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };

            // ---- Materials
            gridMat = MakeGrid();
            gridMat.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name (AxisVM catalog grade)", FillWeight = 200 });
            var family = new DataGridViewComboBoxColumn { Name = "family", HeaderText = "Family", FlatStyle = FlatStyle.Flat, FillWeight = 100 };
            family.Items.AddRange(new object[] { "Steel", "Concrete", "Timber", "Other" });
            gridMat.Columns.Add(family);
            // Family maps any stored text to one of the combo items. For example, " steel" shows
            // as Steel and "Glass" shows as Other.
            foreach (var m in source.Materials)
                gridMat.Rows.Add(m.Name, Family(m.Family));
            var matPresets = new ContextMenuStrip();
            foreach (var p in AxLibrary.MaterialPresets)
            {
                // Each menu handler captures its own preset.
                var preset = p;
                // The menu shows preset[0] then preset[1]. AddUnique puts preset[1] in the name
                // column and preset[0] in the family column, and skips the preset if the name
                // already exists.
                matPresets.Items.Add(preset[0] + "  " + preset[1], null, (s, e) => AddUnique(gridMat, preset[1], preset[0]));
            }
            tabs.TabPages.Add(Page("Materials", gridMat,
                "Names are looked up in the AxisVM material catalog (S355 and 'S 355' both work). Elements reference the name.",
                () => gridMat.Rows.Add("", "Steel"), matPresets));

            // ---- Sections
            gridSec = MakeGrid();
            gridSec.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name", FillWeight = 140 });
            var shape = new DataGridViewComboBoxColumn { Name = "shape", HeaderText = "Shape", FlatStyle = FlatStyle.Flat, FillWeight = 110 };
            shape.Items.AddRange(LibSection.Shapes);
            gridSec.Columns.Add(shape);
            gridSec.Columns.Add(NumCol("b", "b [mm]"));
            gridSec.Columns.Add(NumCol("h", "h or d [mm]"));
            gridSec.Columns.Add(NumCol("t", "t [mm]"));
            gridSec.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "desc", HeaderText = "Definition", ReadOnly = true, FillWeight = 170,
                DefaultCellStyle = { ForeColor = Theme.HintColor }
            });
            foreach (var s in source.Sections)
                AddSectionRow(s);
            // Refreshes the description, and the enabled cells, after any cell of the row is
            // edited.
            gridSec.CellEndEdit += (s, e) => RefreshSectionRow(e.RowIndex);
            // Combo edits are committed at once, so CellValueChanged below sees a shape change
            // immediately instead of only when the cell is left.
            gridSec.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (gridSec.IsCurrentCellDirty && gridSec.CurrentCell is DataGridViewComboBoxCell)
                    gridSec.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            gridSec.CellValueChanged += (s, e) =>
            {
                // RowIndex -1 is the header row and is ignored.
                if (e.RowIndex >= 0 && gridSec.Columns[e.ColumnIndex].Name == "shape") RefreshSectionRow(e.RowIndex);
            };
            var secPresets = new ContextMenuStrip();
            foreach (var p in AxLibrary.SectionPresets)
            {
                var preset = p;
                // Preset sections are added with the Catalog shape, and only when no row already
                // has that name, compared trimmed and ignoring case.
                secPresets.Items.Add(preset, null, (s, e) => { if (!HasName(gridSec, preset)) AddSectionRow(new LibSection { Name = preset, Shape = "Catalog" }); });
            }
            tabs.TabPages.Add(Page("Sections", gridSec,
                "Catalog: the name is looked up in the AxisVM profile catalog (IPE300, HEA200...). Other shapes are created from the dimensions (mm). Leave the name blank to auto-name.",
                () => AddSectionRow(new LibSection { Shape = "Rectangle", B = 300, H = 500 }), secPresets));

            // ---- Load cases
            gridLc = MakeGrid();
            gridLc.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Load case", FillWeight = 120 });
            gridLc.Columns.Add(new DataGridViewTextBoxColumn { Name = "desc", HeaderText = "Description (optional)", FillWeight = 220 });
            foreach (var c in source.LoadCases)
                gridLc.Rows.Add(c.Name, c.Description);
            var lcPresets = new ContextMenuStrip();
            foreach (var p in new[] { "Dead", "Finishes", "Live", "Snow", "Wind X", "Wind Y", "Installation" })
            {
                var preset = p;
                lcPresets.Items.Add(preset, null, (s, e) => AddUnique(gridLc, preset, ""));
            }
            tabs.TabPages.Add(Page("Load cases", gridLc,
                "Created in AxisVM in this order on import. Every load grid offers these names.",
                () => gridLc.Rows.Add("", ""), lcPresets));

            // Out-of-range tabs are clamped. For example, 5 opens Load cases and -1 opens
            // Materials.
            tabs.SelectedIndex = Math.Max(TabMaterials, Math.Min(TabLoadCases, initialTab));

            var panel = Theme.Buttons(this, "OK", out Button ok, out Button cancel, null);
            // Result is set only in this handler, so it stays null when the dialog is cancelled.
            ok.Click += (s, e) => Result = Collect();

            Controls.Add(tabs);
            Controls.Add(Theme.Header("Document library", "Materials, cross-sections and load cases stored in this .3dm"));
            Controls.Add(Theme.Separator());
            Controls.Add(panel);
        }

        static DataGridView MakeGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                RowHeadersWidth = 24,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                EditMode = DataGridViewEditMode.EditOnEnter,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            // Suppresses the grid's exceptions, such as a cell value that is not among a combo
            // column's items.
            g.DataError += (s, e) => { e.ThrowException = false; };
            return g;
        }

        static DataGridViewTextBoxColumn NumCol(string name, string header)
            => new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = 60, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } };

        static TabPage Page(string title, DataGridView grid, string help, Action add, ContextMenuStrip presets)
        {
            var page = new TabPage(title) { Padding = new Padding(8), UseVisualStyleBackColor = true };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            var bAdd = new Button { Text = "+ Add", AutoSize = true, Height = 26 };
            var bPreset = new Button { Text = "Add preset ▾", AutoSize = true, Height = 26 };
            var bDel = new Button { Text = "Remove", AutoSize = true, Height = 26 };
            bAdd.Click += (s, e) => add();
            bPreset.Click += (s, e) => presets.Show(bPreset, new Point(0, bPreset.Height));
            bDel.Click += (s, e) =>
            {
                // Commits a cell still being edited before rows are removed.
                grid.EndEdit();
                // Several selected cells in one row count once. Rows are removed from the highest
                // index down so the remaining indices stay valid. For example, rows {1, 3} remove
                // 3 and then 1.
                var rows = new System.Collections.Generic.HashSet<int>();
                foreach (DataGridViewCell c in grid.SelectedCells)
                    rows.Add(c.RowIndex);
                var idx = new System.Collections.Generic.List<int>(rows);
                idx.Sort();
                for (int i = idx.Count - 1; i >= 0; i--)
                    grid.Rows.RemoveAt(idx[i]);
            };
            bar.Controls.AddRange(new Control[] { bAdd, bPreset, bDel });

            var hint = Theme.Hint(help);
            hint.Dock = DockStyle.Bottom;
            hint.AutoSize = false;
            hint.Height = 40;
            hint.Padding = new Padding(0, 4, 0, 0);

            // The fill-docked grid is added first so it is docked last, between the button bar at
            // the top and the hint at the bottom.
            page.Controls.Add(grid);
            page.Controls.Add(hint);
            page.Controls.Add(bar);
            return page;
        }

        // ---- rows

        static string Family(string f)
        {
            switch ((f ?? "").Trim().ToLowerInvariant())
            {
                case "steel": return "Steel";
                case "concrete": return "Concrete";
                case "timber": return "Timber";
                default: return "Other";
            }
        }

        /// <summary>
        /// Trims the cell text but not the given name, and compares ignoring case. Empty or null
        /// cells never match a non-empty name.
        /// </summary>
        static bool HasName(DataGridView g, string name)
        {
            foreach (DataGridViewRow r in g.Rows)
                if (string.Equals(Convert.ToString(r.Cells["name"].Value)?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        static void AddUnique(DataGridView g, string name, string second)
        {
            if (!HasName(g, name)) g.Rows.Add(name, second);
        }

        void AddSectionRow(LibSection s)
        {
            // Blank cells are shown for zero or negative dimensions, and the enabled state is
            // applied straight away.
            int i = gridSec.Rows.Add(s.Name, s.Shape, Num(s.B), Num(s.H), Num(s.T), s.Describe());
            RefreshSectionRow(i);
        }

        /// <summary>
        /// For example, 300 gives "300", 12.5 gives "12.5" and 0 gives an empty cell.
        /// </summary>
        static string Num(double v) => v > 0 ? v.ToString("0.###", CultureInfo.InvariantCulture) : "";

        static double Parse(object o)
        {
            // A comma becomes a dot, so "12,5" reads as 12.5. Empty or unparsable text gives 0.
            var s = Convert.ToString(o)?.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        /// <summary>
        /// A missing shape defaults to Catalog. Dimensions are read even from disabled cells.
        /// </summary>
        LibSection ReadSection(DataGridViewRow r) => new LibSection
        {
            Name = (Convert.ToString(r.Cells["name"].Value) ?? "").Trim(),
            Shape = Convert.ToString(r.Cells["shape"].Value) ?? "Catalog",
            B = Parse(r.Cells["b"].Value), H = Parse(r.Cells["h"].Value), T = Parse(r.Cells["t"].Value)
        };

        void RefreshSectionRow(int index)
        {
            if (index < 0 || index >= gridSec.Rows.Count) return;
            var r = gridSec.Rows[index];
            var s = ReadSection(r);
            // b is enabled only for Rectangle and RectHollow, h for every shape but Catalog, and t
            // for Pipe and RectHollow. For example, Pipe enables h and t, while Catalog disables
            // all three. Disabled cells keep their values.
            bool catalog = s.Shape == "Catalog";
            var b = s.Shape == "Rectangle" || s.Shape == "RectHollow";
            var h = !catalog;
            var t = s.Shape == "Pipe" || s.Shape == "RectHollow";
            SetEnabled(r.Cells["b"], b);
            SetEnabled(r.Cells["h"], h);
            SetEnabled(r.Cells["t"], t);
            r.Cells["desc"].Value = s.Describe();
        }

        static void SetEnabled(DataGridViewCell c, bool on)
        {
            c.ReadOnly = !on;
            // A grey background marks read-only dimension cells.
            c.Style.BackColor = on ? SystemColors.Window : Color.FromArgb(236, 236, 236);
        }

        AxLibrary Collect()
        {
            // Commits any cell still being edited in each grid so its value is read.
            gridMat.EndEdit(); gridSec.EndEdit(); gridLc.EndEdit();
            var lib = new AxLibrary();
            foreach (DataGridViewRow r in gridMat.Rows)
            {
                var name = (Convert.ToString(r.Cells["name"].Value) ?? "").Trim();
                if (name.Length > 0)
                    lib.Materials.Add(new LibMaterial { Name = name, Family = Convert.ToString(r.Cells["family"].Value) ?? "" });
            }
            foreach (DataGridViewRow r in gridSec.Rows)
            {
                var s = ReadSection(r);
                // Blank-named sections are given AutoName. If that is still blank, the row is
                // dropped.
                if (s.Name.Length == 0) s.Name = s.AutoName();
                if (!string.IsNullOrWhiteSpace(s.Name)) lib.Sections.Add(s);
            }
            foreach (DataGridViewRow r in gridLc.Rows)
            {
                // ';' and '=' become spaces, so "Wind=X" is stored as "Wind X". A name left empty
                // after trimming is dropped.
                var name = (Convert.ToString(r.Cells["name"].Value) ?? "").Trim().Replace(";", " ").Replace("=", " ");
                if (name.Length > 0)
                    lib.LoadCases.Add(new LibLoadCase { Name = name, Description = Convert.ToString(r.Cells["desc"].Value) ?? "" });
            }
            lib.Normalize();
            return lib;
        }
    }
}
