using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AxisBridge.Attributes;

namespace AxisBridge.UI
{
    /// <summary>
    /// A single-column scrolling page of labelled fields: Label | editor | extra button, with option hints under the editor.
    /// Section headers can be added with <see cref="Section"/>.
    /// </summary>
    public class FieldPage : Panel
    {
        readonly TableLayoutPanel table;
        int row;

        public FieldPage()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
            Padding = new Padding(10, 10, 16, 10);

            table = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3
            };
            // Columns: fixed 170 px label, editor taking the rest, extra button sized to fit.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(table);
        }

        /// <summary>A bold section header spanning all columns.</summary>
        public Row Section(string title)
        {
            var lbl = new Label
            {
                Text = title, Font = Theme.Bold, ForeColor = Theme.Accent,
                AutoSize = true,
                Margin = new Padding(0, row == 0 ? 0 : 12, 0, 4)
            };
            table.Controls.Add(lbl, 0, row);
            table.SetColumnSpan(lbl, 3);
            row++;
            return new Row(lbl);
        }

        public Row Add(string label, Control editor, string hint = null, Control button = null)
        {
            var lbl = new Label
            {
                Text = label, AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 7, 3, 3)
            };
            // A smaller bottom margin keeps a following hint close under its editor.
            editor.Margin = new Padding(3, 3, 3, hint == null ? 6 : 1);
            // Docked editors keep their dock; others stretch across the column through anchoring.
            if (editor.Dock == DockStyle.None)
                editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            table.Controls.Add(lbl, 0, row);
            table.Controls.Add(editor, 1, row);
            if (button != null)
            {
                button.Margin = new Padding(3, 2, 0, 2);
                table.Controls.Add(button, 2, row);
            }
            row++;

            var r = new Row(lbl, editor, button);
            if (hint != null)
            {
                var h = Theme.Hint(hint);
                // The hint goes on its own row under the editor, spanning the editor and button
                // columns, so one Add can use two rows.
                table.Controls.Add(h, 1, row);
                table.SetColumnSpan(h, 2);
                r.Add(h);
                row++;
            }
            return r;
        }

        /// <summary>Adds a full-width control (no label column).</summary>
        public Row AddWide(Control c)
        {
            table.Controls.Add(c, 0, row);
            table.SetColumnSpan(c, 3);
            row++;
            return new Row(c);
        }

        /// <summary>
        /// Groups the controls of one logical row so they can be shown or hidden together. Null
        /// controls are ignored.
        /// </summary>
        public class Row
        {
            readonly List<Control> controls = new List<Control>();

            public Row(params Control[] cs)
            {
                foreach (var c in cs) if (c != null) controls.Add(c);
            }

            public void Add(Control c) => controls.Add(c);

            public bool Visible
            {
                set { foreach (var c in controls) c.Visible = value; }
            }
        }
    }

    /// <summary>
    /// One editable metadata field: it loads a <see cref="FieldState"/>, can show that the field varies,
    /// reports its current value, and tracks whether the user actually edited it.
    /// </summary>
    public abstract class Field
    {
        /// <summary>Ax_* key this field writes.</summary>
        public string Key;
        public abstract Control Control { get; }

        /// <summary>
        /// False until the user actually changes the field. A field that started blank, shows no suggested default,
        /// and nobody typed into never writes - it would just create an empty attribute on every object.
        /// </summary>
        public bool Touched;

        /// <summary>The field started out with a value that differed across the selection ("varies").</summary>
        public bool StartedVaries;

        /// <summary>Suppress Changed/Touched updates while a Load() is repopulating the control programmatically.</summary>
        protected bool loading;
        public event EventHandler Changed;
        protected void RaiseChanged()
        {
            if (loading) return;
            // Only a "real" edit counts as having touched the field. Clicking into an empty "varies" line must
            // NOT drop a blank Ax_* attribute on objects whose value already differs per object.
            Touched = !ShowsVaries;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Current value; empty string when the field shows "varies" and the user typed nothing.</summary>
        public abstract string Value { get; }
        public abstract bool ShowsVaries { get; }

        /// <summary>
        /// Populate from a selection state; <paramref name="defaultValue"/> is used when the state is Absent.
        /// <paramref name="writeDefault"/>: true if leaving it untouched still writes this value (e.g. a Type
        /// that must not stay blank); false if untouched keeps the attribute absent.
        /// </summary>
        public void Load(FieldState state, string defaultValue, bool writeDefault)
        {
            loading = true;
            try
            {
                // Set before SetValue/SetVaries because ShowsVaries reads it.
                StartedVaries = state.Kind == FieldStateKind.Varies;
                switch (state.Kind)
                {
                    case FieldStateKind.Same: SetValue(state.Value); Touched = false; break;
                    case FieldStateKind.Varies: SetVaries(); Touched = false; break;
                    default:
                        SetValue(defaultValue ?? "");
                        // An absent value only counts as touched when the caller asks for the
                        // default to be written and the default is not empty.
                        Touched = writeDefault && !string.IsNullOrEmpty(defaultValue);
                        break;
                }
            }
            finally { loading = false; }
        }

        /// <summary>Replace the value programmatically, e.g. from a preset - this counts as an edit, so Touched is set even though the user didn't type it.</summary>
        public void Assign(string value)
        {
            loading = true;
            try { SetValue(value); }
            finally { loading = false; }
            // Set after loading is cleared. Changed is raised directly so Touched stays true
            // regardless of ShowsVaries.
            Touched = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Hand this field's edit to an <see cref="AttrEdit"/>, but only if the user actually touched it.</summary>
        public void Collect(AttrEdit edit)
        {
            // A field still showing "varies" never writes, even if it was touched.
            if (!Touched || ShowsVaries) return;
            edit.Scalars[Key] = Value;
        }

        public abstract void SetValue(string value);
        protected abstract void SetVaries();
    }

    /// <summary>TextBox that draws a light-grey watermark when the box is empty (WinForms "cue banner"); a real TextBox.Text stays empty until the user types.</summary>
    public class CueTextBox : TextBox
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        string cue = "";
        public string Cue
        {
            get { return cue; }
            // Before the handle exists the cue is only stored; OnHandleCreated applies it.
            set { cue = value ?? ""; if (IsHandleCreated) Apply(); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Apply();
        }

        void Apply()
        {
            try { SendMessage(Handle, 0x1501 /*EM_SETCUEBANNER*/, (IntPtr)1 /*show even when focused*/, cue); }
            catch (TypeLoadException) { }   // no user32 cue banner under Mono: the box works without its watermark
        }
    }

    /// <summary>Free-text field, e.g. a tag name. Watermarks the suggested default in grey until the user types (a TextBox.Text still returns "" until then, so an all-untouched field writes nothing).</summary>
    public class TextField : Field
    {
        public readonly CueTextBox Box;
        readonly string normalCue;

        public TextField(string key, string cue = "")
        {
            Key = key;
            normalCue = cue ?? "";
            Box = new CueTextBox { Dock = DockStyle.Fill, Cue = normalCue };
            Box.TextChanged += (s, e) => RaiseChanged();
        }

        public override Control Control => Box;
        public override string Value => Box.Text.Trim();   // a watermark is not part of .Text
        /// <summary>
        /// A field that started as "varies" keeps showing "varies" as long as its box is blank.
        /// </summary>
        public override bool ShowsVaries => StartedVaries && Box.Text.Trim().Length == 0;

        public override void SetValue(string value)
        {
            // Restores the normal cue, since SetVaries may have replaced it with the varies cue.
            Box.Cue = normalCue;
            Box.Text = value ?? "";
        }

        protected override void SetVaries()
        {
            Box.Text = "";
            Box.Cue = Theme.VariesCue;
        }
    }
}
