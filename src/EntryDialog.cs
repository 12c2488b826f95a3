/*
 * Builds the add/edit dialog for one backup entry. Controls are created from the suggested entry,
 * or from a new Entry when none is given. Change handlers keep enabled states and the hint text in
 * step with the chosen protocol, credentials and schedule. The controls are then laid out across
 * tabs with Tab, Row and Note. The Timing tab exists only when LaunchSupport.Enabled() is true.
 * The read closure turns the controls into a fresh validated Entry, and both Save and Test
 * Connection go through it. Save asks for confirmation of live deletion before store.Save and
 * Done; Test probes a non-live copy of the entry on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrireLix
{
    sealed partial class EntryDialog
    {
        /// <summary>
        /// Adds the text as a muted, full-width note on whichever tab Tab most recently created.
        /// </summary>
        void Explain(string text) { Note(Ui.Label(text)); }
        /// <summary>
        /// A null suggestion means a new entry, which gives the "Add backup" title. The tab
        /// argument picks the initial page only when it is below the final tab count.
        /// </summary>
        internal EntryDialog(Store store, Entry suggested, Login global, int tab, bool wizard) : base(suggested == null ? "Add backup" : "Edit backup", 720)
        {
            // This Size replaces the client size FormBase set from the height of 720; the extra
            // 110 pixels make room for the Timing tab when it is shown.
            Entry original = suggested ?? new Entry(); bool timed = LaunchSupport.Enabled(); Size = new Size(620, timed ? 760 : 650);
            TextBox name = new TextBox { Text = original.Name }, folder = new TextBox { Text = original.Folder };
            Button browse = Ui.Button("Browse…", () =>
            {
                // Seeding SelectedPath with the current text opens the browser at the folder
                // already typed.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select a dedicated backup folder", SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            }, false);
            browse.Width = 96;
            // The stored protocol is preselected when it matches one of the six listed names.
            ComboBox protocol = Choice(original.Protocol, "Local", "SMB", "NFS", "S3", "FTP", "SFTP"); protocol.Width = 190;
            TextBox host = new TextBox { Text = original.HostKey };
            TextBox region = new TextBox { Text = original.Region ?? "" };
            CheckBox custom = Check("Use custom credentials", original.Override != null);
            // The password box is never prefilled. Login.From in read receives the original
            // override alongside the typed text.
            TextBox account = new TextBox { Text = original.Override == null ? "" : original.Override.Account }, password = new TextBox { UseSystemPasswordChar = true };
            Label hint = Ui.Label(""); hint.MaximumSize = new Size(440, 0);
            Label accountLabel = Ui.Label("Account name"), passwordLabel = Ui.Label("Password");
            // Recomputes which inputs apply to the selected protocol and rebuilds the hint. Browse
            // applies only to Local, the host key only to SFTP and the region only to S3. Account
            // and password are enabled only while custom credentials are checked.
            Action update = () =>
            {
                bool isS3 = (string)protocol.SelectedItem == "S3";
                browse.Enabled = (string)protocol.SelectedItem == "Local"; host.Enabled = (string)protocol.SelectedItem == "SFTP";
                region.Enabled = isS3;
                accountLabel.Text = isS3 ? "Access key ID" : "Account name"; passwordLabel.Text = isS3 ? "Secret access key" : "Password";
                account.Enabled = password.Enabled = custom.Checked;
                string message = ((string)protocol.SelectedItem) == "Local" ? "Use an absolute folder such as D:\\Backups\\Core."
                    : ((string)protocol.SelectedItem) == "SMB" ? "Use a UNC path such as \\\\nas01\\configs\\core."
                    : ((string)protocol.SelectedItem) == "NFS" ? "Use a Windows NFS mount visible to the service, for example N:\\core."
                    : ((string)protocol.SelectedItem) == "FTP" ? "Use ftp://host/folder. FTP sends credentials in clear text."
                    : isS3 ? "Use a path-style HTTPS URL such as https://endpoint/bucket/prefix/. Enter the provider's signing region and a dedicated key. Only direct objects are scanned."
                    : "Use sftp://host/folder and the server's verified SSH fingerprint.";
                // The WinSCP notice is appended only for FTP or SFTP, and only when
                // RemoteFiles.Available is false.
                if ((string)protocol.SelectedItem == "FTP" || (string)protocol.SelectedItem == "SFTP")
                    if (!RemoteFiles.Available) message += " Install the WinSCP automation files on this host.";
                // The credential sentence depends on the checkbox. Unchecked, it reports whether a
                // shared account exists in Settings. Checked on an entry that already had an
                // override, it explains that a blank secret keeps the stored one.
                if (!custom.Checked) message += string.IsNullOrEmpty(global.Account) ? " No shared credentials are set. Filesystem locations use the Windows service identity."
                    : " Uses the shared credentials from Settings.";
                else if (original.Override != null) message += " Leave the secret blank to keep it for the same account.";
                hint.Text = message;
            };
            // Selecting S3 forces custom credentials on, because S3 needs an access key pair.
            // Changing Checked also fires CheckedChanged, so update may run twice, which is
            // harmless.
            protocol.SelectedIndexChanged += (s, e) => { if ((string)protocol.SelectedItem == "S3") custom.Checked = true; update(); }; custom.CheckedChanged += (s, e) => update();
            // The initial call makes enabled states and the hint match the loaded entry before the
            // form is shown.
            update();
            NumericUpDown days = Count(original.Days, 3650, 1);
            TextBox include = new TextBox { Text = original.Include }, exclude = new TextBox { Text = original.Exclude };
            CheckBox live = Check("Delete older files", original.Live);
            CheckBox gfs = Check("Keep newest copy from recent days, weeks, months and years (GFS)", original.Gfs);
            NumericUpDown daily = Count(original.Daily, 365), weekly = Count(original.Weekly, 520), monthly = Count(original.Monthly, 1200), yearly = Count(original.Yearly, 100);
            // The four tier counters are editable only while GFS is checked; the values are still
            // read back when it is off.
            var tiers = new Action(() => daily.Enabled = weekly.Enabled = monthly.Enabled = yearly.Enabled = gfs.Checked);
            gfs.CheckedChanged += (s, e) => tiers();
            tiers();
            NumericUpDown minimum = Count(original.Minimum, 1000000000), maximum = Count(original.MaxDelete, 1000000000), stale = Count(original.StaleDays, 36500);
            CheckBox empty = Check("Alert when no matching files are present", original.AlertEmpty), paused = Check("Pause the monitor", original.Paused);
            TextBox end = new TextBox { Text = original.WindowEnd };
            ComboBox frequency = Choice(original.Frequency, "Manual", "Hourly", "Daily", "Weekly", "Monthly");
            // original.Time must be "HH:mm": characters 0–1 are the hours and 3–4 the minutes. For
            // example, "07:30" becomes today at 07:30. A shorter or non-numeric value makes
            // Substring or int.Parse throw.
            DateTimePicker time = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 116, Value = DateTime.Today.AddHours(int.Parse(original.Time.Substring(0, 2))).AddMinutes(int.Parse(original.Time.Substring(3, 2))) };
            // Index 1 is "Started machine time"; read maps SelectedIndex == 1 back to LocalTime.
            ComboBox local = Choice(original.LocalTime ? "Started machine time" : "Fixed start time UTC", "Fixed start time UTC", "Started machine time");
            FlowLayoutPanel weekdays = new FlowLayoutPanel { Width = 360, AutoSize = true };
            // Bit i of Weekdays corresponds to DayOfWeek i, with 0 being Sunday. For example, 34
            // (bits 1 and 5) checks Mon and Fri.
            CheckBox[] checks = Enumerable.Range(0, 7).Select(i => Check(((DayOfWeek)i).ToString().Substring(0, 3), (original.Weekdays & (1 << i)) != 0)).ToArray(); weekdays.Controls.AddRange(checks);
            NumericUpDown monthday = Count(original.MonthDay, 31, 1), retries = Count(original.Retries, 12), delay = Count(original.RetryMinutes, 10080), maxTime = Count(original.MaxMinutes, 1440);
            CheckBox catchup = Check("Run once after an assigned slot is missed", original.CatchUp);
            // With Manual selected, every scheduling input except the duration limit is disabled.
            // Weekdays apply only to Weekly and the day of month only to Monthly. The retry delay
            // is editable only when at least one retry is set.
            Action timing = () =>
            {
                string mode = (string)frequency.SelectedItem; bool active = mode != "Manual";
                time.Enabled = local.Enabled = catchup.Enabled = end.Enabled = retries.Enabled = active;
                weekdays.Enabled = mode == "Weekly"; monthday.Enabled = mode == "Monthly"; delay.Enabled = active && retries.Value > 0;
            };
            frequency.SelectedIndexChanged += (s, e) => timing(); retries.ValueChanged += (s, e) => timing();
            timing();
            // tabs must exist before the first Tab call. BringToFront makes the tab control dock
            // last, so it fills the space left between the banner and the button bar.
            tabs = new TabControl { Dock = DockStyle.Fill }; Controls.Add(tabs); tabs.BringToFront();
            // Each Tab call replaces fields, so the following Row, Note and Explain calls land on
            // that page.
            Tab("Settings");
            Row("Display name", name); Row("Storage type", protocol);
            Row("Folder path", Ui.Panel(folder, browse)); Row("Credential account", account); Row("Credential password", password);
            Row("Host key or fingerprint", host); Row("Endpoint region", region); Row("Credentials", custom); Note(hint);
            Note(Ui.Label("Use a dedicated folder dedicated to removable backups; direct files are sorted newest first. GFS is opt-in: each non-zero tier independently preserves its newest copy.", null));
            Tab("Schedule");
            Row("Live deletion", live); Row("Delete anything older than (days)", days); Row("Include filter", include); Row("Exclude filter", exclude);
            Row("GFS preferences", gfs); Row("Newest daily copies", daily); Row("Newest weekly copies", weekly); Row("Newest monthly copies", monthly); Row("Newest yearly copies", yearly);
            Explain("Preview is the default. Live deletion always requires the safeguards on the Safeguards tab.");
            Tab("Safeguards");
            Row("Minimum current files", minimum); Row("Maximum files per run", maximum); Row("Alert if unchanged for (days, 0 to ignore)", stale);
            Row("Empty backup behavior", empty); Row("Pause monitor", paused);
            Explain("These guards stop a failed sync, missing mount or staff error from deleting every remaining file. These counts are individual files, not recovery points. The maximum limit is checked before any deletion.");
            // Without the Timing tab, the scheduling controls still exist holding the original
            // values, so read copies them back unchanged.
            if (timed)
            {
                Tab("Timing");
                Row("Run", frequency); Row("Time", time); Row("Time basis", local); Row("Weekdays", weekdays);
                Row("Day of month", monthday); Row("Catch up if missed", catchup); Row("Retry failed attempts", retries); Row("Retry delay (minutes)", delay); Row("Stop after (minutes)", maxTime);
                Explain("Daily and weekly runs are assigned to a specific time and weekday. Monthly runs use the assigned calendar day; months without that day run on their assigned fallback day rather than shifting every following month.");
                Row("Run until (blank for no end)", end);
            }
            // An out-of-range index is ignored. For example, tab 3 with Timing hidden (TabCount 3)
            // leaves the first page selected.
            if (tab < tabs.TabCount) tabs.SelectedIndex = tab;
            // Builds a new Entry from the controls on every call, carrying Id and Version over
            // from the original. HostKey is blank unless the SFTP field is enabled. WindowEnd is
            // blank when the frequency is Manual. Time is written as invariant "HH:mm", and the
            // weekday checkboxes are summed back into the bitmask. Validate runs before the review
            // prompt, so invalid input fails first.
            Func<Entry> read = () =>
            {
                Entry result = new Entry
                {
                    Id = original.Id, Version = original.Version, Name = name.Text, Protocol = (string)protocol.SelectedItem,
                    Folder = folder.Text, Days = (int)days.Value, HostKey = host.Enabled ? host.Text : "", Region = region.Text.Trim(),
                    Live = live.Checked, Paused = paused.Checked, Minimum = (int)minimum.Value, MaxDelete = (int)maximum.Value,
                    StaleDays = (int)stale.Value, AlertEmpty = empty.Checked, Include = include.Text, Exclude = exclude.Text,
                    Gfs = gfs.Checked, Daily = (int)daily.Value, Weekly = (int)weekly.Value, Monthly = (int)monthly.Value, Yearly = (int)yearly.Value,
                    Frequency = (string)frequency.SelectedItem,
                    Time = time.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), LocalTime = local.SelectedIndex == 1,
                    Weekdays = Enumerable.Range(0, 7).Sum(i => checks[i].Checked ? 1 << i : 0), MonthDay = (int)monthday.Value,
                    CatchUp = catchup.Checked, Retries = (int)retries.Value, RetryMinutes = (int)delay.Value, MaxMinutes = (int)maxTime.Value, WindowEnd = end.Enabled ? end.Text.Trim() : "",
                    Override = custom.Checked ? Login.From(account.Text, password.Text, original.Override) : null
                };
                result.Validate();
                // Imported entries flagged for review need explicit trust. Declining throws
                // OperationCanceledException, which both the save and test handlers catch and show
                // as an error.
                if (original.ReviewRequired)
                {
                    if (!Ui.Confirm(this, "Verify imported destination",
                        result.Folder + "\n\nOnly continue if you trust this endpoint and have verified the account and any SSH fingerprint. "
                        + (result.Override == null ? "This uses inherited credentials or the default Windows identity." : "This uses the selected custom credentials."),
                        "Trust destination")) throw new OperationCanceledException("Imported destination remains unapproved.");
                }
                return result;
            };
            // Any exception, including validation failures, is shown and leaves the dialog open.
            // Declining the live-policy prompt simply returns, so the user can turn deletion off
            // and save again.
            Action save = () =>
            {
                try
                {
                    Entry current = read();
                    if (current.Live && !Ui.Confirm(this, "Save a deletion policy?", current.Folder +
                        "\n\nRetain can permanently delete matching files older than " + current.Days
                        + " days on manual and scheduled live runs. Review your filters, generations and safeguards. Subfolders are skipped. Deleted files cannot be restored by Retain.\n\nLeave deletion off to preview first."
                        , "Save policy")) return;
                    store.Save(current); Done();
                }
                catch (Exception error) { Ui.Error(error.GetBaseException().Message); }
            };
            // test is declared before assignment so its own click handler can disable and
            // re-enable it.
            Button test = null;
            test = Ui.Button("Test Connection", async () =>
            {
                // Disabling the button prevents overlapping probes while the await is pending.
                test.Enabled = false;
                try
                {
                    // The probe is forced non-live so the test only reads. The review prompt in
                    // read still applies.
                    Entry probe = read(); probe.Live = false;
                    // Protected folders are checked against the stored configuration before any
                    // connection attempt.
                    FolderProtection.Check(probe.Folder, store.Read().ProtectedFolders);
                    // The probe runs on the thread pool so the UI stays responsive; its result is
                    // the number of files seen.
                    int count = await System.Threading.Tasks.Task.Run(() => LaunchSupport.Probe(probe, global));
                    MessageBox.Show(this, "Read-only scan succeeded. Files seen: " + count + ". This test uses the manager identity unless explicit credentials are supplied. Verify service access with Preview now.", "Connection test");
                }
                catch (Exception error) { Ui.Error(error.GetBaseException().Message); }
                finally { if (!test.IsDisposed) test.Enabled = true; }
            }, false);
            test.Width = 150;
            Buttons(save);
            // The action bar flows right to left, so the test button lands left of Save and
            // Cancel.
            actions.Controls.Add(test);
        }
    }
}
