/*
 * Styling kit for the plug-in's WinForms dialogs: shared fonts and colours, form setup, and
 * builders for a header banner, hint labels, a separator and an OK/Cancel bar. Dialog hooks the
 * form's Shown event to run StyleAll, so buttons and grids added after setup still get the common
 * look when the form first appears. StyleAll leaves buttons that are already flat-styled alone, so
 * the OK/Cancel styling from Buttons survives that pass. Fonts and colours are static readonly
 * instances shared by every control that uses them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AxisBridge.UI
{
    /// <summary>Shared fonts, colours and styling helpers for the plug-in's dialogs.</summary>
    public static class Theme
    {
        public const string VariesItem = "‹varies - keep each object's value›";
        /// <summary>
        /// TextField shows this as the grey cue banner when a field's value differs across the
        /// selection; the box text itself stays empty.
        /// </summary>
        public const string VariesCue = "‹varies› blank = keep each object's value,  - = clear on all";

        /// <summary>
        /// Each font is created once and shared by all dialogs, so a control using one must not
        /// dispose it.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
        public static readonly Font Title = new Font("Segoe UI Semibold", 11f, FontStyle.Regular, GraphicsUnit.Point);
        public static readonly Font Small = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);

        public static readonly Color HintColor = Color.FromArgb(105, 105, 105);
        public static readonly Color HeaderBack = Color.FromArgb(241, 244, 248);
        public static readonly Color Accent = Color.FromArgb(0, 102, 180);
        public static readonly Color Orange = Color.FromArgb(230, 126, 34);
        public static readonly Color Background = Color.FromArgb(246, 248, 251);
        public static readonly Color WarnBack = Color.FromArgb(255, 246, 214);

        /// <summary>Applies the common dialog look: title, font, colours, sizing and centred placement.</summary>
        public static void Dialog(Form f, string title, Size size)
        {
            f.Text = title;
            f.Font = Body;
            f.BackColor = Background;
            // DPI scaling lets the layout scale with the screen's DPI rather than with the font
            // size.
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.Sizable;
            f.MinimizeBox = false;
            f.MaximizeBox = true;
            f.ShowInTaskbar = false;
            f.ClientSize = size;
            // Styling waits for Shown so that controls added after Dialog() returns are covered
            // too.
            f.Shown += (s, e) => StyleAll(f);
            // The minimum size is capped at 640×420 but never exceeds the requested size. For
            // example, Size(900, 300) gives a minimum of 640×300.
            f.MinimumSize = new Size(Math.Min(size.Width, 640), Math.Min(size.Height, 420));
        }

        public static Label Hint(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(560, 0),
                ForeColor = HintColor, Font = Small, Margin = new Padding(3, 0, 3, 6)
            };
        }

        /// <summary>A gradient title banner with a subtitle and an orange rule along the bottom.</summary>
        public static Panel Header(string title, string subtitle)
        {
            var p = new Panel
            {
                Dock = DockStyle.Top, Height = 60, BackColor = Accent,
                Padding = new Padding(14, 8, 14, 6)
            };
            // The title gets its own 12 pt font instead of the shared Title font, which is 11 pt.
            var titleLabel = new Label
            {
                Text = title, Font = new Font("Segoe UI Semibold", 12f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = true, Location = new Point(14, 7),
                ForeColor = Color.White, BackColor = Color.Transparent
            };
            var subtitleLabel = new Label
            {
                Text = subtitle, Font = Small, AutoSize = true, Location = new Point(15, 34),
                ForeColor = Color.FromArgb(220, 235, 248), BackColor = Color.Transparent
            };
            // On every repaint, the handler fills the whole client area with a vertical gradient,
            // which covers the Accent BackColor, and then draws the orange rule.
            p.Paint += (o, e) =>
            {
                using (var gradient = new LinearGradientBrush(p.ClientRectangle,
                    Color.FromArgb(13, 121, 199), Color.FromArgb(0, 86, 156), LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(gradient, p.ClientRectangle);
                }
                using (var rule = new SolidBrush(Orange))
                {
                    // The rule is the bottom 3 pixels. At the default height of 60 it covers rows
                    // 57 to 59 and follows the panel's width when resized.
                    e.Graphics.FillRectangle(rule, 0, p.Height - 3, p.Width, 3);
                }
            };
            p.Controls.Add(titleLabel);
            p.Controls.Add(subtitleLabel);
            return p;
        }

        public static void StyleButton(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            b.BackColor = primary ? Accent : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(36, 53, 72);
            b.FlatAppearance.BorderSize = 1;
            // Primary buttons get a darker blue border than their fill, while secondary buttons
            // get a light grey-blue border on white.
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(0, 86, 156) : Color.FromArgb(190, 200, 212);
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(18, 126, 204) : Color.FromArgb(237, 243, 249);
            b.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(0, 70, 130) : Color.FromArgb(220, 232, 244);
        }

        /// <summary>Recursively styles buttons not yet flat-styled and every grid under <paramref name="root"/>.</summary>
        public static void StyleAll(Control root)
        {
            foreach (Control child in root.Controls)
            {
                var button = child as Button;
                // Buttons that are already flat, such as those styled by Buttons or StyleButton,
                // are skipped, so a primary button keeps its accent colours.
                if (button != null && button.FlatStyle != FlatStyle.Flat)
                    StyleButton(button, false);

                var grid = child as DataGridView;
                if (grid != null)
                    StyleGrid(grid);

                // The recursion descends into every child, including buttons and grids, so nested
                // panels at any depth are styled.
                StyleAll(child);
            }
        }

        public static void StyleGrid(DataGridView g)
        {
            g.BackgroundColor = Color.White;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            // Header visual styles have to be off, or the custom header colours below would not
            // show.
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Accent;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            // The header selection colour matches its background, so headers don't change colour
            // when a cell in their column is selected.
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Accent;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(4);
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 234, 250);
            g.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 42, 65);
            g.GridColor = Color.FromArgb(222, 228, 236);
        }

        /// <summary>A bottom bar with right-aligned OK/Cancel buttons and an optional hint on the left; wires them as the form's accept/cancel buttons.</summary>
        public static Panel Buttons(Form f, string okText, out Button ok, out Button cancel, string leftHint = null)
        {
            var p = new Panel
            {
                Dock = DockStyle.Bottom, Height = 52,
                Padding = new Padding(12, 10, 12, 10), BackColor = Color.White
            };
            var okB = new Button
            {
                Text = okText, Width = 110, Height = 30, Font = Bold,
                DialogResult = DialogResult.OK, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            var cancelB = new Button
            {
                Text = "Cancel", Width = 100, Height = 30,
                DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            StyleButton(okB, true);
            StyleButton(cancelB, false);
            ok = okB;
            cancel = cancelB;
            p.Controls.Add(okB);
            p.Controls.Add(cancelB);
            // Both buttons are repositioned on every layout pass. For example, with width 600 and
            // padding 12, Cancel sits at x = 600 − 12 − 100 = 488 and OK at 488 − 8 − 110 = 370.
            p.Layout += (s, e) =>
            {
                cancelB.Location = new Point(p.ClientSize.Width - p.Padding.Right - cancelB.Width, p.Padding.Top);
                okB.Location = new Point(cancelB.Left - 8 - okB.Width, p.Padding.Top);
            };
            if (!string.IsNullOrEmpty(leftHint))
            {
                var hint = Hint(leftHint);
                hint.Location = new Point(12, 16);
                // The left hint wraps at 420 px instead of the default 560.
                hint.MaximumSize = new Size(420, 0);
                p.Controls.Add(hint);
            }
            // Enter clicks OK and Esc clicks Cancel. Because each button also sets DialogResult,
            // either one closes a modal form with that result.
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return p;
        }

        public static Control Separator()
        {
            return new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(218, 222, 228) };
        }
    }
}
