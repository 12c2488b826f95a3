using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrireLix
{
    /// <summary>
    /// Shared colours, fonts and control factories for every form, and the one place where errors
    /// reach the user.
    /// </summary>
    static class Ui
    {
        internal static readonly Color Canvas = Color.FromArgb(246, 244, 249), Ink = Color.FromArgb(28, 24, 33), Muted = Color.FromArgb(104, 98, 112),
            Purple = Color.FromArgb(116, 27, 157), Deep = Color.FromArgb(74, 16, 104), Tint = Color.FromArgb(244, 236, 250), Line = Color.FromArgb(228, 224, 233);
        internal static readonly Font Regular = new Font("Segoe UI", 9.75F), Bold = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold), Heading = new Font("Segoe UI Semibold", 16F, FontStyle.Bold);

        internal static Label Label(string text, Font font = null)
        {
            return new Label { Text = text, AutoSize = true, Font = font ?? Regular, UseMnemonic = false, Margin = new Padding(0, 8, 8, 4) };
        }
        /// <summary>
        /// The click runs through Guard, so a failing action shows its message instead of escaping
        /// to the message loop. A null click leaves the handler to the caller.
        /// </summary>
        internal static Button Button(string text, Action click, bool primary = false)
        {
            Button b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(96, 34), FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 0, 8, 0), UseMnemonic = false,
                BackColor = primary ? Purple : Color.White, ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = primary ? Purple : Line;
            if (click != null) b.Click += (s, e) => Guard(click);
            return b;
        }
        internal static Control Banner(string title)
        {
            Label banner = Label(title, Heading);
            banner.AutoSize = false; banner.Dock = DockStyle.Top; banner.Height = 56; banner.Margin = Padding.Empty;
            banner.Padding = new Padding(18, 0, 0, 0); banner.TextAlign = ContentAlignment.MiddleLeft; banner.BackColor = Canvas; banner.ForeColor = Deep;
            return banner;
        }
        /// <summary>
        /// One row of controls; the first takes the row's width left by the others.
        /// </summary>
        internal static Panel Panel(params Control[] controls)
        {
            TableLayoutPanel panel = new TableLayoutPanel { AutoSize = true, ColumnCount = controls.Length, RowCount = 1, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 1; i < controls.Length; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            controls[0].Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.AddRange(controls);
            return panel;
        }
        /// <summary>
        /// True only when the user presses the button named by action; Cancel, Escape and closing
        /// the window answer false.
        /// </summary>
        internal static bool Confirm(IWin32Window owner, string title, string text, string action)
        {
            using (Form f = new Form { Text = title, Icon = Brand.AppIcon, Font = Regular, BackColor = Color.White, ForeColor = Ink, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = owner == null, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent })
            {
                Label message = Label(text); message.MaximumSize = new Size(460, 0); message.Margin = new Padding(0, 0, 0, 14);
                Button yes = Button(action, null, true), no = Button("Cancel", null);
                yes.DialogResult = DialogResult.OK; no.DialogResult = DialogResult.Cancel; f.AcceptButton = yes; f.CancelButton = no;
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.Add(yes); buttons.Controls.Add(no);
                TableLayoutPanel layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(20) };
                layout.Controls.Add(Label(title, Bold)); layout.Controls.Add(message); layout.Controls.Add(buttons);
                f.Controls.Add(layout);
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
        internal static void Error(string message)
        {
            MessageBox.Show(message, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Error(ex.GetBaseException().Message); }
        }
        /// <summary>
        /// UTC ticks as yyyy-MM-dd HH:mm; 0 means never and shows a dash.
        /// </summary>
        internal static string Time(long ticks)
        {
            return ticks == 0 ? "—" : new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
