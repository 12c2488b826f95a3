/*
 * Shows the licence state kept in the Store and lets the user validate online, activate a key,
 * import a licence file, remove the licence, or lock the Free tier to one saved location. Reload
 * reads a Settings snapshot and redraws every label, list and button from it. Each action writes
 * through db.Change and then calls Reload. A three-second timer reloads when workspace.xml has a
 * new write time or a Professional licence's offline access has ended. The busy flag, set through
 * SetBusy, disables the actions during async work and makes the timer skip its ticks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrireLix {
    internal sealed class LicensingDialog : Form {
        readonly Store db;
        readonly Label title = Ui.Label("", Ui.Heading), info = Ui.Label("", null), usage = Ui.Label("", null);
        readonly ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460 };
        readonly Button choose, clear, activate, validate, import;
        readonly Label validationStatus = Ui.Label("", null), note = Ui.Label("", null), lastSuccess = Ui.Label("", null), nextCheck = Ui.Label("", null), offlineEnd = Ui.Label("", null), subscriptionEnd = Ui.Label("", null);
        readonly TableLayoutPanel dates = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 6, 0, 8) };
        readonly Timer poll = new Timer { Interval = 3000 };
        /// <summary>
        /// busy stops timer reloads while work runs; loaded is the workspace.xml write time seen by
        /// the last Reload; expiry is the offline end in UTC ticks for a Professional licence and 0
        /// otherwise, so the timer reloads once that moment passes.
        /// </summary>
        bool busy; DateTime loaded; long expiry;
        readonly TextBox licenceKey = new TextBox { Width = 305, Anchor = AnchorStyles.Left, UseSystemPasswordChar = true, MaxLength = 64 };
        readonly Label binding = Ui.Label("", null);
        /// <summary>
        /// Settings read by the last Reload; SelectFree indexes its Entries by combo position,
        /// which matches because Reload fills the combo in the same order.
        /// </summary>
        Settings snapshot;

        internal LicensingDialog(Store store) {
            db = store;
            Text = "Settings   /   Licensing     " + typeof(LicensingDialog).Assembly.GetName().Version.ToString(3);
            Font = Ui.Regular;
            BackColor= Ui.Canvas;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(540, 650);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            Controls.Add(p);
            title.ForeColor = Ui.Purple;
            p.Controls.AddRange(new Control[] { title, info, usage });
            AddDate("Last successful validation", lastSuccess);
            AddDate("Next scheduled check", nextCheck);
            AddDate("Offline access expires", offlineEnd);
            AddDate("Subscription expires", subscriptionEnd);
            p.Controls.Add(dates);
            validate = Ui.Button("Validate licence now", null, true);
            validate.Click += async delegate { await ValidateNow(); };
            p.Controls.Add(validate);
            validationStatus.MaximumSize = new System.Drawing.Size(460, 0);
            validationStatus.ForeColor = Ui.Deep;
            p.Controls.Add(validationStatus);
            p.Controls.Add(Ui.Label("Free location", Ui.Bold));
            binding.MaximumSize = new System.Drawing.Size(460, 0);
            p.Controls.Add(binding);
            p.Controls.Add(choices);
            choose = Ui.Button("Use this location", SelectFree);
            p.Controls.Add(choose);
            p.Controls.Add(Ui.Label("Machine ID", Ui.Bold));
            p.Controls.Add(new TextBox { ReadOnly = true, Width = 460, Text = Licence.Machine });
            // The button is created even when online licensing is unavailable, so SetBusy can
            // always set its Enabled state.
            activate = Ui.Button("Activate key", null, false);
            activate.Click += async delegate { await ActivateKey(); };
            // The key row is added only when online licensing is available.
            if (OnlineLicensing.Available) {
                p.Controls.Add(Ui.Label("Licence key", Ui.Bold));
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                row.Controls.AddRange(new Control[] { licenceKey, activate }); p.Controls.Add(row);
            }
            note.Text = OnlineLicensing.Available ? "The Windows service checks daily. Offline access lasts up to 14 days." : "This build supports licence file imports.";
            note.MaximumSize = new System.Drawing.Size(460, 0);
            p.Controls.Add(note);
            var actions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
            clear = Ui.Button("Remove licence", Remove);
            var close = Ui.Button("Close", Close); CancelButton = close;
            import = Ui.Button("Import licence", Import);
            actions.Controls.AddRange(new Control[] { import, clear, close });
            p.Controls.Add(actions);
            // Reload must run before any SetBusy call, because SetBusy reads snapshot fields.
            Reload();
            poll.Tick += delegate {
                if (busy) return;
                try {
                    // The stamp check catches writes by other processes to workspace.xml, and the
                    // tick check returns a Professional licence to its expired state without
                    // waiting for another file change.
                    if (WorkspaceStamp() != loaded || (expiry > 0 && DateTime.UtcNow.Ticks >= expiry)) Reload();
                } catch (IOException) {
                    validationStatus.Text = "Waiting for the latest licence status.";
                } catch (UnauthorizedAccessException) {
                    validationStatus.Text = "Cannot read the current licence status.";
                }
            };
            // Polling starts only once the dialog is visible, and the timer is disposed when it
            // closes.
            Shown += delegate { poll.Start(); };
            FormClosed += delegate { poll.Dispose(); };
        }

        void AddDate(string caption, Label value) {
            var label = Ui.Label(caption, Ui.Bold);
            label.Margin = new Padding(0, 4, 20, 4);
            // RowCount++ yields the old count, so the first caption goes in row 0, the next in row
            // 1, and so on.
            int row = dates.RowCount++;
            dates.Controls.Add(label, 0, row); dates.Controls.Add(value, 1, row);
        }
        /// <summary>
        /// Zero or negative ticks mean no recorded time and show the fallback text; positive values
        /// are read as UTC.
        /// </summary>
        static string DisplayTime(long ticks, string fallback) {
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc).ToString("dd MMM yyyy  HH:mm:ss 'UTC'") : fallback;
        }
        DateTime WorkspaceStamp() { return File.GetLastWriteTimeUtc(Path.Combine(db.Root, "workspace.xml")); }
        void SetBusy(bool value) {
            busy = value;
            activate.Enabled = licenceKey.Enabled = import.Enabled = !value;
            // Remove is offered only while a file token or an online key is stored.
            clear.Enabled = !value && (snapshot.Token != "" || snapshot.OnlineKey != "");
            choose.Enabled = choices.Enabled = !value && choices.Items.Count > 0;
            // Validation needs both online support and a stored online key.
            validate.Enabled = !value && OnlineLicensing.Available && snapshot.OnlineKey != "";
        }
        async Task ValidateNow() {
            SetBusy(true); validationStatus.Text = "Checking the licence with the server...";
            // The server check runs off the UI thread. Errors are shown only if the dialog still
            // exists, and the finally block re-enables the controls and reloads.
            try { await Task.Run(delegate { OnlineLicensing.Refresh(db, DateTime.UtcNow, true); }); }
            catch (Exception exception) { if (!IsDisposed) Ui.Error(exception.Message); }
            finally { if (!IsDisposed) { SetBusy(false); Ui.Guard(Reload); } }
        }

        void Reload() {
            // The stamp is taken before reading the store, so a write between the two leaves a
            // newer file time and the next tick reloads again.
            DateTime stamp = WorkspaceStamp();
            snapshot = db.Read();
            loaded = stamp;
            var l = Licence.Current(snapshot);
            title.Text = l.Pro ? "Professional" : "Free";
            // An empty or null OnlineKey means the licence came from an imported file, which
            // changes the date captions below.
            bool online = !string.IsNullOrEmpty(snapshot.OnlineKey);
            note.Visible = !online;
            info.Text = l.Info; info.Visible = info.Text != "";
            expiry = l.Pro ? l.OfflineEnd : 0;
            dates.Visible = online || l.SubscriptionEnd > 0;
            lastSuccess.Text = online ? DisplayTime(snapshot.LastSuccessfulValidation, "No recorded check") : "Offline file";
            nextCheck.Text = online ? DisplayTime(snapshot.NextLicenceCheck, "Due now") : "Manual import";
            offlineEnd.Text = DisplayTime(l.OfflineEnd, "Unavailable");
            subscriptionEnd.Text = DisplayTime(l.SubscriptionEnd, "Unavailable");
            validate.Visible = OnlineLicensing.Available && online;
            validationStatus.Text = snapshot.ValidationStatus; validationStatus.Visible = online;
            int active = snapshot.Entries.Count(e => l.Allows(snapshot, e));
            // The usage line reads, for example, "1 active / 3 saved   |   One location allowed"
            // on Free.
            usage.Text = active + " active / " + snapshot.Entries.Count + " saved   |   " + (l.Pro ? "Unlimited locations" : "One location allowed");
            choices.Items.Clear(); foreach (var entry in snapshot.Entries) choices.Items.Add(entry.Name + "   " + entry.Folder);
            // The index selects the locked FreeId entry or, on Free, the first entry the licence
            // allows; with no match FindIndex gives -1, which leaves nothing selected.
            choices.SelectedIndex = snapshot.Entries.FindIndex(e => e.Id == snapshot.FreeId || (!l.Pro && l.Allows(snapshot, e)));
            bool locked = !string.IsNullOrEmpty(snapshot.FreeFolder);
            binding.Text = locked ? snapshot.FreeProtocol + "   " + snapshot.FreeFolder : "Choose once. Professional is required to change the destination.";
            // The location picker stays hidden once a Free folder is locked or the licence is
            // Professional.
            choose.Visible = choices.Visible = !locked && !l.Pro;
            // Passing the current busy value reapplies the enabled states to the new snapshot
            // without changing busy.
            SetBusy(busy);
        }

        void SelectFree() {
            if (choices.SelectedIndex < 0) throw new Exception("Select a backup location first.");
            // The combo index maps straight to snapshot.Entries because Reload added the items in
            // that order.
            var entry = snapshot.Entries[choices.SelectedIndex];
            if (!Ui.Confirm(this, "Lock Free to this destination?", entry.Folder + " will follow its saved schedule, including any enabled deletion. Changing destinations requires Professional.", "Enable")) return;
            db.ChooseFree(entry); Reload();
        }
        async Task ActivateKey() {
            string key = licenceKey.Text.Trim();
            if (!Ui.Confirm(this, "Enable Professional?", "All saved locations can resume, including overdue scheduled deletions.", "Activate")) return;
            // The key and token are captured before the await, so a licence change made while the
            // request runs is detected rather than overwritten.
            string previousKey = snapshot.OnlineKey, previousToken = snapshot.Token;
            SetBusy(true);
            try {
                string token = await Task.Run(() => OnlineLicensing.Request(key, true));
                // If the dialog closed during the request, the result is dropped; the finally
                // block also skips its work because IsDisposed is true.
                if (IsDisposed) return;
                if (token == null) throw new InvalidOperationException("This key is expired, revoked, unrecognised, or assigned to another machine.");
                db.Change(s => {
                    // This check runs against the stored settings inside Change, not against the
                    // possibly stale snapshot.
                    if (s.OnlineKey != previousKey || s.Token != previousToken) throw new InvalidOperationException("The licence changed. Try again.");
                    // The key is kept in its protected form, and the success time is recorded with
                    // the new token.
                    s.Token = token; s.OnlineKey = OnlineLicensing.Protect(key); s.RecordValidation(DateTime.UtcNow);
                });
                // The plain key leaves the text box only after the store has accepted it.
                licenceKey.Clear();
            } catch (Exception exception) { if (!IsDisposed) Ui.Error(exception.Message); }
            finally { if (!IsDisposed) { SetBusy(false); Ui.Guard(Reload); } }
        }

        void Import() {
            using (var file = new OpenFileDialog { Filter = "Dradetec licence (*.lic)|*.lic", RestoreDirectory = true }) {
                if (file.ShowDialog(this) != DialogResult.OK) return;
                // Files over 8192 bytes are refused before any content is read.
                if (new FileInfo(file.FileName).Length > 8192) throw new Exception("Invalid licence size.");
                string token = File.ReadAllText(file.FileName).Trim();
                // The token is checked before the confirmation, so only a Professional token can
                // reach the store; any other result's Info text becomes the error message.
                var license = Licence.Check(token, DateTime.UtcNow);
                if (!license.Pro) throw new Exception(license.Info);
                if (!Ui.Confirm(this, "Enable Professional?", "All saved locations can resume, including overdue scheduled deletions.", "Activate")) return;
                // Clearing the online licence leaves the imported file token as the only licence
                // source.
                db.Change(s => { s.Token = token; s.ClearOnlineLicence(); });
                Reload();
            }
        }
        void Remove() {
            if (!Ui.Confirm(this, "Return to Free?", "This removes the local key only. To move your key, cancel and use Settings > Deactivate licence instead. All locations stay saved. Only the locked Free destination can run. If none is locked, you can choose one once. Running jobs may finish.", "Remove")) return;
            // Removal clears the file token and online licence, restores the Free binding and
            // empties every entry's Pending value in one Change call.
            db.Change(s => { s.Token = ""; s.ClearOnlineLicence(); Licence.RestoreFreeBinding(s); foreach (var e in s.Entries) e.Pending = ""; });
            Reload();
        }
    }
}
