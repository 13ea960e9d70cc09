/*
 * Shows and edits the loads of one load kind as a table whose columns depend on that kind. `rows`
 * holds the data, and the grid is only a view of it. `Rebuild` refills the grid so that grid row i
 * always shows `rows[i]`, and `CellValueChanged` writes each edit back through the matching
 * `ColumnSpec` getter and setter. The `loading` flag stops those write-backs while the grid is
 * being refilled. `Collect` hands `Values()` to the edit only after an add, remove, cell edit or
 * picked point has set `Touched`, so a grid nobody touched, including one whose selection varies,
 * leaves the existing loads alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AxisBridge.Attributes;
using AxisBridge.Loads;

namespace AxisBridge.UI
{
    /// <summary>
    /// A full-width grid of the load cases of ONE load kind. The columns differ per kind: a nodal load has six
    /// force columns, a surface load has a "Projected" system option, a member point load has a position that is
    /// either a 0..1 ratio or a length...
    /// </summary>
    public class LoadGrid : UserControl
    {
        public readonly LoadKind Kind;
        /// <summary>
        /// Key under which `Collect` stores this grid's serialized rows in `edit.Families`.
        /// </summary>
        public readonly string FamilyKey;

        readonly DataGridView grid;
        /// <summary>
        /// Shown while the selection carries differing loads, and hidden by the first change.
        /// </summary>
        readonly Label banner;
        readonly DataGridViewComboBoxColumn caseColumn;
        /// <summary>
        /// The data behind the grid. After each `Rebuild`, index i here matches grid row i, which
        /// is how events and `SetPickedPoint` find their row.
        /// </summary>
        readonly List<LoadRow> rows = new List<LoadRow>();
        /// <summary>
        /// Only the numeric columns, in the order they were added. The case, system, position-as
        /// and pick columns have no spec, so validation and value handling treat them separately.
        /// </summary>
        readonly List<ColumnSpec> specs = new List<ColumnSpec>();
        /// <summary>
        /// Deduplicated load case names. Their order decides which case a duplicated row moves to.
        /// </summary>
        List<string> cases = new List<string>();
        /// <summary>
        /// True while the grid is being filled, so `CellValueChanged` does not write the filled
        /// values back or mark the grid touched.
        /// </summary>
        bool loading;

        /// <summary>
        /// Reset by `LoadRows`, set by any user change, and checked by `Collect`.
        /// </summary>
        public bool Touched { get; private set; }
        /// <summary>True when the selection mixes different loads of this kind.</summary>
        public bool StartedVaries { get; private set; }
        /// <summary>
        /// Carries the row index of the clicked Pick button. The coordinates come back through
        /// `SetPickedPoint`.
        /// </summary>
        public event Action<LoadGrid, int> PickRequested;
        public event Action<LoadGrid> ManageCasesRequested;

        const string ColCase = "case", ColSys = "sys", ColBy = "by", ColPick = "pick";

        class ColumnSpec
        {
            public string Name, Header;
            public Func<LoadRow, double> Get;
            public Action<LoadRow, double> Set;
            /// <summary>
            /// When this returns true the cell shows blank instead of a number. A null delegate
            /// means the value is always shown.
            /// </summary>
            public Func<LoadRow, bool> IsNull;
            /// <summary>
            /// A null `OnBlank` means a blank cell is stored as 0 by `CellValueChanged`.
            /// </summary>
            public Action<LoadRow> OnBlank;      // what a blank cell means (e.g. "same magnitude at both ends")
        }

        public LoadGrid(LoadKind kind, string familyKey, string title, string help)
        {
            Kind = kind;
            FamilyKey = familyKey;
            Dock = DockStyle.Fill;
            Padding = new Padding(0, 0, 0, 6);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
            var head = new Label { Text = title, Font = Theme.Bold, ForeColor = Theme.Accent, AutoSize = true, Margin = new Padding(0, 6, 14, 0) };
            var add = SmallButton("+ Add");
            var dup = SmallButton("Duplicate");
            var del = SmallButton("Remove");
            var manageCases = SmallButton("Load cases...");
            top.Controls.AddRange(new Control[] { head, add, dup, del, manageCases });

            banner = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = 34,
                BackColor = Theme.WarnBack, Padding = new Padding(6, 3, 6, 3), Font = Theme.Small, Visible = false,
                Text = "The selected objects carry DIFFERENT loads of this kind. They are kept as they are unless you add or edit rows here - then these rows REPLACE this kind of load on every selected object."
            };
            var hint = Theme.Hint(help);
            hint.Dock = DockStyle.Bottom;
            hint.MaximumSize = new Size(0, 0);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersWidth = 24,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            Theme.StyleGrid(grid);
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.Font = Theme.Body;

            caseColumn = new DataGridViewComboBoxColumn
            {
                Name = ColCase, HeaderText = "Load case", FlatStyle = FlatStyle.Flat,
                DisplayStyleForCurrentCellOnly = false, FillWeight = 150, MinimumWidth = 90
            };
            grid.Columns.Add(caseColumn);
            BuildColumns();
            grid.CellValueChanged += Grid_CellValueChanged;
            // Commits a combo box choice at once, so `CellValueChanged` fires on selection rather
            // than only when the user leaves the cell.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValidating += Grid_CellValidating;
            grid.CellContentClick += Grid_CellContentClick;
            // Stops the grid from raising an exception for cell value errors, such as a value that
            // is missing from a combo column's item list.
            grid.DataError += (s, e) => { e.ThrowException = false; };

            add.Click += (s, e) => AddRow(null);
            // Clones the row at the current cell, or the last row when there is no current cell.
            dup.Click += (s, e) => { int i = CurrentIndex(); if (i >= 0) AddRow(rows[i].Clone()); };
            del.Click += (s, e) => RemoveCurrent();
            manageCases.Click += (s, e) => ManageCasesRequested?.Invoke(this);

            // Docked controls are laid out from the last one added, so `top` goes to the very top,
            // `banner` below it and `hint` at the bottom, and `grid` fills what is left.
            Controls.Add(grid);
            Controls.Add(hint);
            Controls.Add(banner);
            Controls.Add(top);
        }

        static Button SmallButton(string text)
        {
            return new Button { Text = text, AutoSize = true, Height = 26, Margin = new Padding(0, 0, 6, 0), FlatStyle = FlatStyle.System };
        }

        /// <summary>
        /// Adds the columns for `Kind` after the load case column. Each numeric column also gets a
        /// `ColumnSpec`, so grid columns and `specs` stay in the same order.
        /// </summary>
        void BuildColumns()
        {
            switch (Kind)
            {
                case LoadKind.Nodal:
                    ForceColumns(6);
                    return;
                case LoadKind.MemberPoint:
                    SystemColumn("Global", "Local");
                    ByColumn();
                    Num("pos", "Position", r => r.Pos, (r, v) => r.Pos = v);
                    ForceColumns(6);
                    return;
                case LoadKind.MemberDist:
                    SystemColumn("Global", "Local");
                    ByColumn();
                    Num("from", "From", r => r.From, (r, v) => r.From = v);
                    Num("to", "To\n(blank=end)", r => r.To, (r, v) => r.To = v);
                    // An end position of NaN shows as a blank cell instead of a number.
                    specs[specs.Count - 1].IsNull = r => double.IsNaN(r.To);
                    // In length mode a blank end position is stored as NaN. In ratio mode it is
                    // stored as 1.0, the ratio at the member end.
                    specs[specs.Count - 1].OnBlank = r => r.To = r.ByLength ? double.NaN : 1.0;
                    Num("qx1", "qx start\n[kN/m]", r => r.V[0], (r, v) => r.V[0] = v);
                    Num("qy1", "qy start\n[kN/m]", r => r.V[1], (r, v) => r.V[1] = v);
                    Num("qz1", "qz start\n[kN/m]", r => r.V[2], (r, v) => r.V[2] = v);
                    // The end intensities live in `V2`, which stays null while the load is
                    // uniform.
                    NumEnd("qx2", "qx end\n(blank=uniform)", 0);
                    NumEnd("qy2", "qy end", 1);
                    NumEnd("qz2", "qz end", 2);
                    return;
                case LoadKind.SurfaceArea:
                    SystemColumn("Global", "Local", "Projected");
                    Num("qx", "qx [kN/m²]", r => r.V[0], (r, v) => r.V[0] = v);
                    Num("qy", "qy [kN/m²]", r => r.V[1], (r, v) => r.V[1] = v);
                    Num("qz", "qz [kN/m²]", r => r.V[2], (r, v) => r.V[2] = v);
                    return;
                case LoadKind.SurfacePoint:
                    SystemColumn("Global", "Local");
                    Num("x", "X", r => r.X, (r, v) => r.X = v);
                    Num("y", "Y", r => r.Y, (r, v) => r.Y = v);
                    Num("z", "Z", r => r.Z, (r, v) => r.Z = v);
                    // The Pick column has no spec, so it is skipped by validation and value
                    // handling. Clicks on it are handled in `Grid_CellContentClick`.
                    var pick = new DataGridViewButtonColumn { Name = ColPick, HeaderText = "", Text = "Pick", UseColumnTextForButtonValue = true, FillWeight = 45, MinimumWidth = 44 };
                    grid.Columns.Add(pick);
                    ForceColumns(3);
                    return;
            }
        }

        /// <summary>
        /// With n = 3 only Fx, Fy and Fz are added, and with 6 the moments follow. `idx` gives each
        /// lambda its own copy of the index. Capturing `k` instead would make every column use
        /// `k`'s final value, n, which is out of range for `V` or `names`.
        /// </summary>
        void ForceColumns(int n)
        {
            string[] names = { "Fx [kN]", "Fy [kN]", "Fz [kN]", "Mx [kNm]", "My [kNm]", "Mz [kNm]" };
            for (int k = 0; k < n; k++)
            {
                int idx = k;
                Num("f" + k, names[k], r => r.V[idx], (r, v) => r.V[idx] = v);
            }
        }

        void SystemColumn(params string[] options)
        {
            var col = new DataGridViewComboBoxColumn { Name = ColSys, HeaderText = "System", FlatStyle = FlatStyle.Flat, FillWeight = 80, MinimumWidth = 70 };
            col.Items.AddRange(options);
            grid.Columns.Add(col);
        }

        void ByColumn()
        {
            var col = new DataGridViewComboBoxColumn { Name = ColBy, HeaderText = "Position as", FlatStyle = FlatStyle.Flat, FillWeight = 80, MinimumWidth = 80 };
            col.Items.AddRange(new[] { "Ratio 0..1", "Length" });
            grid.Columns.Add(col);
        }

        void Num(string name, string header, Func<LoadRow, double> get, Action<LoadRow, double> set)
        {
            specs.Add(new ColumnSpec { Name = name, Header = header, Get = get, Set = set });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = 60, MinimumWidth = 48,
                SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
        }

        /// <summary>
        /// `Get` shows 0 while `V2` is null, but `IsNull` makes that cell blank. The first end
        /// value typed clones `V` into `V2`, so the other end components start equal to the start
        /// values. For example, with V = {0, 0, -5}, typing qz end = -8 gives V2 = {0, 0, -8}.
        /// </summary>
        void NumEnd(string name, string header, int idx)
        {
            specs.Add(new ColumnSpec
            {
                Name = name, Header = header,
                Get = r => r.V2 == null ? 0 : r.V2[idx],
                Set = (r, v) => { if (r.V2 == null) r.V2 = (double[])r.V.Clone(); r.V2[idx] = v; },
                IsNull = r => r.V2 == null,
                OnBlank = r =>
                {
                    // Clearing a cell resets that end component to its start value. If all end
                    // components then match the start per `LoadRow.Same`, `V2` is dropped and the
                    // load counts as uniform again.
                    if (r.V2 == null) return;
                    r.V2[idx] = r.V[idx];
                    if (LoadRow.Same(r.V, r.V2)) r.V2 = null;
                }
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = 60, MinimumWidth = 48,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Color.FromArgb(250, 250, 252) }
            });
        }

        /// <summary>
        /// For a varying selection the rows stay empty and the banner shows. Otherwise each value
        /// that `LoadRow.TryParse` rejects is left out without notice. `SetCases` runs after the
        /// rows are filled, so their case names get added to the combo list.
        /// </summary>
        public void LoadRows(FieldState state, List<string> values, IEnumerable<string> caseNames)
        {
            loading = true;
            try
            {
                StartedVaries = state.Kind == FieldStateKind.Varies;
                banner.Visible = StartedVaries;
                Touched = false;
                rows.Clear();
                if (!StartedVaries)
                {
                    foreach (var v in values)
                    {
                        LoadRow r;
                        if (LoadRow.TryParse(Kind, v, out r)) rows.Add(r);
                    }
                }
                SetCases(caseNames);
                Rebuild();
            }
            finally { loading = false; }
        }

        /// <summary>
        /// Names are trimmed and deduplicated ignoring case, and the first spelling wins: {"Dead",
        /// " dead ", "Live"} gives {"Dead", "Live"}. Row cases not yet listed are appended so every
        /// row's value stays selectable. "Dead" is the fallback when nothing is left.
        /// </summary>
        public void SetCases(IEnumerable<string> caseNames)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in caseNames)
            {
                if (!string.IsNullOrWhiteSpace(c) && seen.Add(c.Trim())) list.Add(c.Trim());
            }
            foreach (var r in rows)
            {
                if (!string.IsNullOrWhiteSpace(r.Case) && seen.Add(r.Case)) list.Add(r.Case);
            }
            if (list.Count == 0) list.Add("Dead");
            cases = list;

            // Ends any open edit before the combo items are replaced under it.
            grid.EndEdit();
            caseColumn.Items.Clear();
            caseColumn.Items.AddRange(cases.ToArray());
            grid.Refresh();
        }

        public List<string> Values()
        {
            // Commits an edit still in progress, so its value reaches `rows` before formatting.
            grid.EndEdit();
            var list = new List<string>();
            foreach (var r in rows) list.Add(r.Format(Kind));
            return list;
        }

        /// <summary>
        /// Yields every row's case as stored, which can include empty names and repeats.
        /// </summary>
        public IEnumerable<string> UsedCases()
        {
            foreach (var r in rows) yield return r.Case;
        }

        public void Collect(AttrEdit edit)
        {
            if (!Touched) return;
            edit.Families[FamilyKey] = Values();
        }

        public void SetPickedPoint(int rowIndex, double x, double y, double z)
        {
            // An index that is out of range, for example because rows were removed while picking,
            // is ignored.
            if (rowIndex < 0 || rowIndex >= rows.Count) return;
            rows[rowIndex].X = x; rows[rowIndex].Y = y; rows[rowIndex].Z = z;
            Touched = true; banner.Visible = false;
            Rebuild();
        }

        void Rebuild()
        {
            // Restores the previous flag instead of clearing it, so a call made from inside
            // `LoadRows` keeps `loading` true until `LoadRows` ends.
            bool was = loading;
            loading = true;
            try
            {
                grid.Rows.Clear();
                foreach (var r in rows)
                {
                    int i = grid.Rows.Add();
                    FillRow(grid.Rows[i], r);
                }
            }
            finally { loading = was; }
        }

        void FillRow(DataGridViewRow gr, LoadRow r)
        {
            gr.Cells[ColCase].Value = r.Case;
            // The system and position-as columns exist only for some kinds, so they are written
            // only when present.
            if (grid.Columns.Contains(ColSys)) gr.Cells[ColSys].Value = r.System;
            if (grid.Columns.Contains(ColBy)) gr.Cells[ColBy].Value = r.ByLength ? "Length" : "Ratio 0..1";
            foreach (var s in specs)
            {
                bool isNull = s.IsNull != null && s.IsNull(r);
                gr.Cells[s.Name].Value = isNull ? "" : LoadRow.N(s.Get(r));
            }
        }

        /// <summary>
        /// Appends `template`, or a default row, then rebuilds the grid and selects the new row's
        /// case cell.
        /// </summary>
        void AddRow(LoadRow template)
        {
            grid.EndEdit();
            var r = template ?? DefaultRow();
            if (template != null)
            {
                // "Duplicate" of a load at some load case: the copy belongs to the next one, because the point
                // of duplicating is almost always "same load, another case".
                int at = cases.FindIndex(c => string.Equals(c, r.Case, StringComparison.OrdinalIgnoreCase));
                if (at >= 0 && at + 1 < cases.Count) r.Case = cases[at + 1];
            }
            rows.Add(r);
            MarkTouched();
            Rebuild();
            if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[ColCase];
        }

        LoadRow DefaultRow()
        {
            // A brand-new load points downwards (global Z) in the first load case.
            var r = new LoadRow { Case = cases.Count > 0 ? cases[0] : "Dead" };
            switch (Kind)
            {
                case LoadKind.Nodal:
                case LoadKind.MemberPoint:
                case LoadKind.SurfacePoint:
                    r.V[2] = -10.0;
                    break;
                case LoadKind.MemberDist:
                    r.V[2] = -5.0;
                    break;
                case LoadKind.SurfaceArea:
                    r.V[2] = -2.5;      // kN/m2
                    break;
            }
            return r;
        }

        void RemoveCurrent()
        {
            int i = CurrentIndex();
            if (i < 0) return;
            // Commits a pending edit first, so it lands on the intended row before the indices
            // shift.
            grid.EndEdit();
            rows.RemoveAt(i);
            MarkTouched();
            Rebuild();
        }

        int CurrentIndex()
        {
            // With no current cell, it falls back to the last row, and to -1 when there are no
            // rows.
            if (grid.CurrentCell != null) return grid.CurrentCell.RowIndex;
            return rows.Count > 0 ? rows.Count - 1 : -1;
        }

        void MarkTouched()
        {
            Touched = true;
            banner.Visible = false;
        }

        void Grid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            string name = grid.Columns[e.ColumnIndex].Name;
            // Only numeric columns are checked.
            if (specs.Find(c => c.Name == name) == null) return;
            string text = ((e.FormattedValue as string) ?? "").Trim();
            // A blank cell is accepted here and handled later by `OnBlank`, or else stored as 0.
            if (text.Length == 0) { grid.Rows[e.RowIndex].ErrorText = ""; return; }
            double d;
            if (!TryNum(text, out d))
            {
                grid.Rows[e.RowIndex].ErrorText = "'" + text + "' is not a number";
                // Cancelling keeps the user in the cell until the text parses.
                e.Cancel = true;
                return;
            }
            grid.Rows[e.RowIndex].ErrorText = "";
        }

        /// <summary>
        /// Maps the edited cell to its row and property. Whenever the row's shape changes,
        /// `Rebuild` is queued with `BeginInvoke`, so the grid finishes its current event before
        /// its rows are cleared and refilled.
        /// </summary>
        void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (loading || e.RowIndex < 0 || e.RowIndex >= rows.Count) return;
            var r = rows[e.RowIndex];
            string name = grid.Columns[e.ColumnIndex].Name;
            object raw = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            string text = raw == null ? "" : raw.ToString().Trim();

            if (name == ColCase) { r.Case = text; }
            else if (name == ColSys) { r.System = text; }
            else if (name == ColBy)
            {
                bool len = text == "Length";
                if (len != r.ByLength)
                {
                    r.ByLength = len;
                    // Switching to ratio resets to mid-span and the full 0..1 span. Switching to
                    // length sets From = 0 and To = NaN, a blank end.
                    if (!len) { r.Pos = 0.5; r.From = 0; r.To = 1; }
                    else { r.From = 0; r.To = double.NaN; }
                    BeginInvoke(new Action(Rebuild));
                }
            }
            else
            {
                var spec = specs.Find(c => c.Name == name);
                if (spec == null) return;
                if (text.Length == 0 && spec.OnBlank != null)
                {
                    spec.OnBlank(r);
                    BeginInvoke(new Action(Rebuild));
                }
                else
                {
                    double d;
                    // Text that does not parse, or a blank cell without `OnBlank`, is stored as 0.
                    spec.Set(r, TryNum(text, out d) ? d : 0);

                    // Both ends typed the same -> stop writing "q2" for a load that is really uniform.
                    if (r.V2 != null && LoadRow.Same(r.V, r.V2))
                    {
                        r.V2 = null;
                        BeginInvoke(new Action(Rebuild));
                    }
                }
            }
            // Any handled change counts as an edit, even when the value stays the same.
            MarkTouched();
        }

        void Grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != ColPick) return;
            // Commits a pending edit before the host starts picking, so the row's values are
            // current.
            grid.EndEdit();
            PickRequested?.Invoke(this, e.RowIndex);
        }

        static bool TryNum(string text, out double d)
        {
            // A comma is taken as a decimal point, so "2,5" parses as 2.5 in any culture.
            // "1,000.5" becomes "1.000.5" and fails.
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
