/*
 * Supplies the shared dialog frame and the local-folder permission logic. FormBase places a banner
 * on top, a button bar at the bottom and a scrolling two-column table in between. Row and Note
 * append to whichever table fields currently refers to. EntryDialog swaps that table per tab and
 * adds small control factories. FolderAccess grants the PrireLix service account the access it
 * needs on a local backup folder, verifying each grant after writing it. CredentialDialog edits
 * the shared login, and HistoryItem holds one history record with defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrireLix
{
    class FormBase : Form
    {
        /// <summary>
        /// Not readonly because EntryDialog.Tab reassigns it for each tab page.
        /// </summary>
        protected TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(18, 12, 18, 12) };
        /// <summary>
        /// Right-to-left flow puts the first-added button at the right edge.
        /// </summary>
        protected readonly FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, BackColor = Ui.Canvas, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 6) };
        protected FormBase(string title, int height)
        {
            // The minimum height is capped at 400, so taller dialogs can still shrink: 720 gives
            // 400, while 360 stays 360.
            Text = title; Icon = Brand.AppIcon; Font = Ui.Regular; BackColor = Color.White; ClientSize = new Size(620, height); MinimumSize = new Size(540, Math.Min(height, 400));
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 151F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            body.Controls.Add(fields);
            // Later-added controls dock first. The banner takes the top, the action bar takes the
            // bottom, and the body fills the rest.
            Controls.Add(body);
            Controls.Add(actions);
            Controls.Add(Ui.Banner(title));
            ForeColor = Ui.Ink;
        }
        protected void Row(string caption, Control c)
        {
            // RowCount++ yields the old count, which becomes the index of the new auto-sized row.
            int row = fields.RowCount++; fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label l = Ui.Label(caption); fields.Controls.Add(l, 0, row); c.Dock = DockStyle.Top; c.Margin = new Padding(0, 5, 0, 5); fields.Controls.Add(c, 1, row);
        }
        protected void Note(Label c)
        {
            // The note spans both columns and wraps at 560 pixels, overriding any size limit the
            // caller set.
            int row = fields.RowCount++; c.Dock = DockStyle.Top; c.AutoSize = true; c.MaximumSize = new Size(560, 0); c.ForeColor = Ui.Muted; c.Margin = new Padding(0, 6, 0, 7); fields.Controls.Add(c, 0, row); fields.SetColumnSpan(c, 2);
        }
        protected void Buttons(Action save)
        {
            // Save carries no DialogResult, so the form stays open until the save action calls
            // Done. Enter triggers Save and Esc triggers Cancel.
            Button submit = Ui.Button("Save", () => save(), true), cancel = Ui.Button("Cancel", () => Close(), false);
            cancel.DialogResult = DialogResult.Cancel; actions.Controls.Add(submit); actions.Controls.Add(cancel); AcceptButton = submit; CancelButton = cancel;
        }
        protected void Done() { DialogResult = DialogResult.OK; Close(); }
    }
    sealed partial class EntryDialog : FormBase
    {
        readonly TabControl tabs;
        void Tab(string name)
        {
            TabPage page = new TabPage(name) { AutoScroll = true, BackColor = Color.White };
            tabs.TabPages.Add(page);
            // Entry tabs use a wider 178-pixel caption column than the base table's 151.
            fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(18, 12, 18, 12) };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            page.Controls.Add(fields);
        }
        static ComboBox Choice(string current, params string[] choices)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(choices); c.SelectedItem = current; return c;
        }
        /// <summary>
        /// Minimum and Maximum are set before Value, and a stored value outside that range makes
        /// the NumericUpDown setter throw.
        /// </summary>
        static NumericUpDown Count(int n, int max = 36500, int min = 0) { return new NumericUpDown { Minimum = min, Maximum = max, Value = n, ThousandsSeparator = true }; }
        static CheckBox Check(string label, bool value) { return new CheckBox { Text = label, Checked = value, AutoSize = true }; }
    }
    static class FolderAccess
    {
        /// <summary>
        /// True only for a non-UNC Local folder with no per-entry override and an empty shared
        /// account. A null entry yields false.
        /// </summary>
        internal static bool UsesServiceIdentity(Entry entry, Login global)
        {
            return entry != null && entry.Protocol == "Local" && !entry.Folder.StartsWith(@"\\")
                && entry.Override == null && string.IsNullOrEmpty(global.Account);
        }
        /// <summary>
        /// Validates the entry, rejects anything that is not a local non-UNC path, and resolves the
        /// SID of NT SERVICE\PrireLix. Each path from the pinned-directory callback, except the
        /// last, receives traverse and read-attributes rights, but only if it lies under the
        /// profiles root. The backup folder itself then gets its full grant.
        /// </summary>
        internal static void Grant(Entry entry)
        {
            entry.Validate();
            if (entry.Protocol != "Local" || entry.Folder.StartsWith(@"\\")) throw new InvalidOperationException("Choose a local filesystem entry.");
            System.Security.Principal.SecurityIdentifier service = (System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount("NT SERVICE", "PrireLix").Translate(typeof(System.Security.Principal.SecurityIdentifier));
            System.IO.DirectoryInfo root = System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // The trailing backslash keeps a sibling such as C:\UsersX from matching a C:\Users
            // prefix.
            string profilesPrefix = root == null ? null : root.FullName.TrimEnd('\\') + "\\";
            LocalFiles.WithPinnedDirectories(entry.Folder, () => false, paths =>
            {
                foreach (string path in paths.Take(paths.Count - 1))
                {
                    if (profilesPrefix != null && path.StartsWith(profilesPrefix, StringComparison.OrdinalIgnoreCase))
                        Add(path, new System.Security.AccessControl.FileSystemAccessRule(service,
                            System.Security.AccessControl.FileSystemRights.ExecuteFile |
                            System.Security.AccessControl.FileSystemRights.ReadAttributes,
                            System.Security.AccessControl.AccessControlType.Allow));
                }
                GrantDirectory(entry.Folder, service, entry.Live);
            });
        }
        /// <summary>
        /// Two rules are granted. The first lets the service list and traverse the folder itself.
        /// The second is inherit-only to files, one level deep, giving ReadAttributes plus Delete
        /// when live, so subfolders and their contents gain nothing.
        /// </summary>
        internal static void GrantDirectory(string path, System.Security.Principal.SecurityIdentifier service, bool live)
        {
            Add(path, new System.Security.AccessControl.FileSystemAccessRule(service,
                System.Security.AccessControl.FileSystemRights.ReadData |
                System.Security.AccessControl.FileSystemRights.ExecuteFile |
                System.Security.AccessControl.FileSystemRights.ReadAttributes,
                System.Security.AccessControl.AccessControlType.Allow));
            System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.ReadAttributes;
            if (live) rights |= System.Security.AccessControl.FileSystemRights.Delete;
            Add(path, new System.Security.AccessControl.FileSystemAccessRule(service,
                rights,
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.NoPropagateInherit |
                System.Security.AccessControl.PropagationFlags.InheritOnly,
                System.Security.AccessControl.AccessControlType.Allow));
        }
        /// <summary>
        /// A grant counts as present when an Allow rule for the same SID, including an inherited
        /// one, has identical inheritance and propagation flags and includes every requested right.
        /// </summary>
        static bool Contains(System.Security.AccessControl.DirectorySecurity acl, System.Security.AccessControl.FileSystemAccessRule grant)
        {
            return acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                .Cast<System.Security.AccessControl.FileSystemAccessRule>().Any(r =>
                    r.IdentityReference.Equals(grant.IdentityReference)
                    && r.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
                    && r.InheritanceFlags == grant.InheritanceFlags
                    && r.PropagationFlags == grant.PropagationFlags
                    && (r.FileSystemRights & grant.FileSystemRights) == grant.FileSystemRights);
        }
        /// <summary>
        /// Skips the write when the rule already exists. After writing, it re-reads the ACL and
        /// throws if the rule cannot be found. An access denial is rethrown with the path in its
        /// message.
        /// </summary>
        static void Add(string path, System.Security.AccessControl.FileSystemAccessRule grant)
        {
            try
            {
                System.Security.AccessControl.DirectorySecurity acl = System.IO.Directory.GetAccessControl(path, System.Security.AccessControl.AccessControlSections.Access);
                if (Contains(acl, grant)) return;
                acl.AddAccessRule(grant);
                System.IO.Directory.SetAccessControl(path, acl);
                if (!Contains(System.IO.Directory.GetAccessControl(path, System.Security.AccessControl.AccessControlSections.Access), grant))
                    throw new System.IO.IOException("The requested permission could not be verified on " + path + ".");
            }
            catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("Windows denied the permission update on " + path + "."); }
        }
    }
    sealed class CredentialDialog : FormBase
    {
        internal CredentialDialog(Store db, Settings state)
            : base("Global credential", 360)
        {
            TextBox account = new TextBox { Text = state.Global.Account }, password = new TextBox { UseSystemPasswordChar = true };
            Note(Ui.Label("Inherited entries use this account. Leave the account empty to use the Windows service identity for filesystem access."));
            Row("Account name", account); Row("Password", password);
            Note(Ui.Label("Leave the password empty to keep the saved password for the same account."));
            Buttons(() =>
            {
                // Login.From receives the previous global login along with the typed values. The
                // settings version read with it is passed to the store.
                db.Global(Login.From(account.Text, password.Text, state.Global), state.GlobalVersion); Done();
            });
        }
    }
    public class HistoryItem
    {
        /// <summary>
        /// PreviewBytes defaults to -1, distinct from a genuine zero-byte preview.
        /// </summary>
        public long Time; public long DurationMs; public long DeletedBytes; public int Scanned; public int Eligible; public int Deleted; public long PreviewBytes = -1;
        public string Kind = "Audit", Name = "", EntryId = "", Actor = "", Action = "", Status = "Changed", Message = "", Details = "";
    }
}
