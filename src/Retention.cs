/*
 * Applies a job's retention policy to one scan of files, alongside the credential, settings and
 * dialog types. Apply checks each file and filters it by the include and exclude patterns. It
 * keeps the newest Minimum files and the GFS generations, and marks the rest older than the cutoff
 * as eligible. It raises warnings that block every deletion, and in live runs deletes oldest first
 * through each file's callback, writing all outcomes into the shared RunResult. Login keeps
 * passwords encrypted with the machine-scope DPAPI key. The mail report dialog edits and saves a
 * settings snapshot, and the product dialog shows version and support details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrireLix {
  internal class RunResult {
    internal long Latest, DeletedBytes, TotalBytes, PreviewBytes = -1;
    internal int Deleted, Eligible, Scanned;
    internal bool Estimate, Alert;
    internal string Message = "", Warning = "", ProtectedFolders = "", ResolvedFolder = "";
    internal Action BeforeDelete; internal readonly StringBuilder Details = new StringBuilder();
    internal RunJournal Journal; bool abbreviated;
    internal void Record(RetentionFile f, string action) {
      // Once Details reaches 262144 characters, filtered, kept and blocked records are dropped
      // after a single notice. Deletions and delete failures are always written, so every storage
      // change stays listed.
      if (Details.Length >= 262144 && action != "Deleted" && action != "Delete failed or unconfirmed") { if (!abbreviated) Details.AppendLine("Additional non-deletion details omitted for this large scan. Totals include all files."); abbreviated = true; return; }
      // Line breaks in names are escaped so each record stays one line: action, UTC stamp, size in
      // bytes, name.
      Details.Append(action).Append(" | ").Append(f.Stamp.ToString("u")).Append(" | ").Append(f.Size).Append(" B | ").AppendLine(f.Name.Replace("\r", "\\r").Replace("\n", "\\n"));
    }
  }

  internal static class Retention {
    /// <summary>
    /// Null or empty gives no patterns. A list of only separators such as ";;" throws, as does any
    /// pattern containing a slash, backslash or control character.
    /// </summary>
    internal static string[] Patterns(string list) {
      if (string.IsNullOrEmpty(list)) return new string[0];
      var result = list.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
      if (result.Length == 0 || result.Any(x => x.IndexOfAny(new[] { '/', '\\' }) >= 0 || x.Any(char.IsControl))) throw new ArgumentException("Use filename patterns separated by semicolons, without folder paths.");
      return result;
    }
    /// <summary>
    /// Case-insensitive glob where "*" spans any run and "?" matches one character. On a mismatch
    /// after a star, the star absorbs one more name character and matching resumes. For "db*.bak"
    /// against "db1.bak.bak", the star keeps growing until the final ".bak" lines up.
    /// </summary>
    private static bool Matches(string name, string pattern) {
      int ni = 0, pi = 0, star = -1, mark = 0; // Linear wildcard match: no regular-expression backtracking.
      while (ni < name.Length) {
        if (pi < pattern.Length && pattern[pi] == '*') { star = pi++; mark = ni; }
        else if (pi < pattern.Length && (pattern[pi] == '?' || char.ToUpperInvariant(name[ni]) == char.ToUpperInvariant(pattern[pi]))) { ni++; pi++; }
        else if (star >= 0) { pi = star + 1; ni = ++mark; }
        else return false;
      }
      while (pi < pattern.Length && pattern[pi] == '*') pi++;
      return pi == pattern.Length;
    }
    /// <summary>
    /// Walks files newest first and keeps the first file seen in each new period until count
    /// distinct periods are covered. Periods without files are skipped rather than counted, and a
    /// count of 0 disables that generation.
    /// </summary>
    private static void Protect(IEnumerable<RetentionFile> sorted, HashSet<RetentionFile> keep, int count, Func<DateTime, long> period) {
      if (count == 0) return; var seen = new HashSet<long>();
      foreach (var f in sorted) if (seen.Add(period(f.Stamp))) { keep.Add(f); if (seen.Count >= count) break; }
    }

    internal static void Apply(Entry e, IEnumerable<RetentionFile> files, bool live, DateTime cutoff, RunResult result, Func<bool> stopping) {
      // Rechecks the policy so malformed patterns or limits fail before any file is touched.
      e.ValidatePolicy();
      string[] includes = Patterns(e.Include), excludes = Patterns(e.Exclude);
      var candidates = new List<RetentionFile>(); var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var f in files) {
        if (stopping()) throw new OperationCanceledException();
        // One bad record aborts the whole scan before any deletion: an empty or repeated name, a
        // negative size, or a stamp at or before the file-time epoch.
        if (string.IsNullOrEmpty(f.Name) || !names.Add(f.Name) || f.Size < 0 || f.Stamp <= DateTime.FromFileTimeUtc(0)) throw new IOException("Invalid or duplicate file metadata. No files were deleted.");
        // Scanned and TotalBytes cover every file, filtered or not, while Latest and the
        // candidates cover matching files only.
        result.Scanned++; result.TotalBytes += f.Size;
        if (!includes.Any(p => Matches(f.Name, p)) || excludes.Any(p => Matches(f.Name, p))) { result.Record(f, "Filtered"); continue; }
        result.Latest = Math.Max(result.Latest, f.Stamp.Ticks); candidates.Add(f);
      }
      // Newest first with ordinal name as tie-break, so equal stamps always sort the same way and
      // Minimum and GFS pick the same files each run.
      var sorted = candidates.OrderByDescending(f => f.Stamp).ThenBy(f => f.Name, StringComparer.Ordinal).ToList();
      // Minimum 3 keeps the three newest matching files regardless of their age.
      var keep = new HashSet<RetentionFile>(sorted.Take(e.Minimum));
      if (e.Gfs) {
        // The daily key is the UTC date, so Daily 7 keeps the newest file from each of the seven
        // most recent days that have files.
        Protect(sorted, keep, e.Daily, t => t.Date.Ticks);
        // GFS is a fixed global schedule, not rolling days after the most
        // recent backup. The week is the backup's fixed UTC Monday-to-Sunday
        // bucket; weekly count is therefore an exact chronological number of
        // weeks with matching backups. A stale newest backup does not extend
        // or shift any historical week.
        Protect(sorted, keep, e.Weekly, t => t.Date.Ticks / TimeSpan.TicksPerDay / 7); // Fixed UTC Monday-to-Sunday week bucket.
        // Year * 12 + Month gives each month its own key; a March file keys one above a February
        // file of the same year.
        Protect(sorted, keep, e.Monthly, t => checked(t.Year * 12 + t.Month));
        Protect(sorted, keep, e.Yearly, t => t.Year);
      }
      var eligible = new List<RetentionFile>();
      // A kept file is never eligible. Among the rest, a stamp at or after the cutoff still counts
      // as within retention.
      foreach (var f in sorted) { if (keep.Contains(f)) result.Record(f, "Kept by minimum or GFS"); else if (f.Stamp >= cutoff) result.Record(f, "Within retention"); else eligible.Add(f); }
      result.Eligible = eligible.Count;
      var warnings = new List<string>();
      // Age-gap protection uses the newest verified matching file alone.
      // Generation counts remain a fixed schedule and are never suspended by
      // this gap.
      if (e.StaleDays > 0 && result.Latest > cutoff.AddDays(e.Days).AddMinutes(5).Ticks) warnings.Add("Future file timestamp. Check clocks before relying on backup freshness. Deletion blocked.");
      if (sorted.Count == 0 && (e.AlertEmpty || e.StaleDays > 0)) warnings.Add("No matching files. Check whether this location is still needed.");
      else if (e.StaleDays > 0 && result.Latest < cutoff.AddDays(e.Days - e.StaleDays).Ticks) warnings.Add("Stale backup protection stopped deletion. No recent matching files.");
      // MaxDelete 0 means no limit. Above the limit the whole run is blocked, not trimmed down to
      // the limit.
      if (e.MaxDelete > 0 && eligible.Count > e.MaxDelete) warnings.Add("Deletion limit exceeded (" + eligible.Count + " candidates, limit " + e.MaxDelete + "). Nothing deleted.");
      // Any warning sets Alert, and Alert turns every eligible file into Blocked below.
      result.Alert = warnings.Count > 0; result.Warning = string.Join(" ", warnings);
      // The byte estimate is made only for previews that ask for it, and it is zero when deletion
      // would be blocked.
      if (!live && result.Estimate) result.PreviewBytes = result.Alert ? 0 : eligible.Sum(f => f.Size);
      // Sorted was newest first, so reversing deletes the oldest files first; a stop or failure
      // part way through leaves the newer ones.
      eligible.Reverse();
      foreach (var f in eligible) {
        // Cancellation is checked between files, so remaining files stay untouched after a stop.
        if (stopping()) throw new OperationCanceledException();
        if (result.Alert) result.Record(f, "Blocked");
        else if (!live) result.Record(f, "Eligible");
        else {
          // The hook runs first, then the journal records intent before the delete and confirms
          // after it, so an interrupted delete leaves an unconfirmed intent behind.
          try { if (result.BeforeDelete != null) result.BeforeDelete(); if (result.Journal != null) result.Journal.Intent(f); f.Delete(); if (result.Journal != null) result.Journal.Confirm(); }
          catch { result.Record(f, "Delete failed or unconfirmed"); throw; }
          result.Deleted++; result.DeletedBytes += f.Size; result.Record(f, "Deleted"); if (result.Journal != null) result.Details.AppendLine("Storage confirmation UTC " + DateTime.UtcNow.ToString("o"));
        }
      }
      // If every matching file was deleted, for example three of three, an alert is raised after
      // the fact; the deletions still stand.
      if (e.AlertEmpty && result.Deleted > 0 && result.Deleted == sorted.Count) { result.Alert = true; result.Warning = "All matching files from this scan were deleted. Check whether this location is still needed."; }
      result.Message = (live ? "Deletion run. " + result.Deleted + " deleted of " + result.Eligible + " eligible." : "Preview. " + result.Eligible + " eligible. Nothing deleted.") + (result.PreviewBytes < 0 ? "" : " Estimated recovery: " + result.PreviewBytes.ToString("N0") + " bytes.") + (result.Alert ? " " + result.Warning : "");
    }
  }
	public class Login {
		public string Account = "";
		public string ProtectedPassword = "";
		/// <summary>
		/// Decrypts with the machine-scope key, so any account on this machine can read it but
		/// another machine cannot. The decrypted bytes are wiped once decoded.
		/// </summary>
		public string Password() {
			if (string.IsNullOrEmpty(ProtectedPassword)) return "";
			byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.LocalMachine);
			try { return System.Text.Encoding.UTF8.GetString(data); } finally { Array.Clear(data, 0, data.Length); }
		}
		/// <summary>
		/// A blank name means no credentials, and a password without a name is refused. A blank
		/// password keeps the previous Login only when the account name is unchanged; a new name
		/// needs a password.
		/// </summary>
		public static Login From(string name, string password, Login previous) {
			name = (name ?? "").Trim();
			if (name.Length == 0 && password.Length > 0) throw new Exception("Enter the account name for this password.");
			if (name.Length == 0) return new Login();
			if (password.Length == 0 && previous != null && previous.Account == name) return previous;
			if (password.Length == 0) throw new Exception("Enter the password for the new account.");
			byte[] data = System.Text.Encoding.UTF8.GetBytes(password);
			// The plaintext bytes are wiped after encryption whether or not Protect succeeds.
			try { return new Login { Account = name, ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine)) }; } finally { Array.Clear(data, 0, data.Length); }
		}
	}
	public class Settings {
		public bool Paused;
		public long NextLicenceCheck;
		public long LastSuccessfulValidation;
		public int GlobalVersion;
		public int MailReportsVersion;
		public string ProtectedFolders = "";
		public string Token = "";
		public string FreeId = "";
		public string FreeFolder = "";
		public string FreeProtocol = "";
		public string OnlineKey = "";
		public string ValidationStatus = "";
		public Login Global = new Login();
		public MailReportSettings MailReports = new MailReportSettings();
		public List<Entry> Entries = new List<Entry>();
		/// <summary>
		/// Records a successful licence validation now and schedules the next check one day later.
		/// </summary>
		internal void RecordValidation(DateTime now) {
			LastSuccessfulValidation = now.Ticks;
			NextLicenceCheck = now.AddDays(1).Ticks;
			ValidationStatus = "Licence validated.";
		}
		/// <summary>
		/// Removes the online key and resets both validation times to zero.
		/// </summary>
		internal void ClearOnlineLicence() {
			OnlineKey = "";
			LastSuccessfulValidation = NextLicenceCheck = 0;
			ValidationStatus = "";
		}
	}
	internal sealed class MailReportDialog : FormBase {
		internal MailReportDialog(Store store) : base("Email reports", 610) {
			// All controls start from this one snapshot, and its MailReportsVersion is passed to
			// SaveMailReports along with the edited settings.
			var snapshot = store.Read();
			var saved = snapshot.MailReports;
			var enabled = new CheckBox { Text = "Send reports after scheduled runs", AutoSize = true, Checked = saved.Enabled };
			var failures = new CheckBox { Text = "Report failed jobs only", AutoSize = true, Checked = saved.FailuresOnly };
			var host = new TextBox { Text = saved.Host };
			var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = saved.Port, Width = 100 };
			var tls = new CheckBox { Text = "Require STARTTLS", AutoSize = true, Checked = saved.StartTls };
			TextBox account = new TextBox { Text = saved.Credential.Account }, password = new TextBox { UseSystemPasswordChar = true };
			TextBox sender = new TextBox { Text = saved.Sender }, recipients = new TextBox { Text = saved.Recipients };
			Row("Scheduled reports", enabled); Row("Filter", failures); Row("SMTP host", host); Row("Port", port);
			Row("Connection security", tls); Row("Username", account); Row("Password", password); Row("From address", sender); Row("Recipients", recipients);
			Note(Ui.Label("Separate recipients with commas or semicolons. Leave credentials blank for a relay without authentication. A blank password keeps the saved password for the same username.", null));
			// Built fresh on each call, so save and test both read the current field values.
			// Login.From keeps the saved password when the field is blank and the username is
			// unchanged.
			Func<MailReportSettings> readForm = () => new MailReportSettings { Enabled = enabled.Checked, FailuresOnly = failures.Checked, Host = host.Text.Trim(), Port = (int)port.Value, StartTls = tls.Checked, Sender = sender.Text.Trim(), Recipients = recipients.Text.Trim(), Credential = Login.From(account.Text, password.Text, saved.Credential) };
			Buttons(delegate { store.SaveMailReports(readForm(), snapshot.MailReportsVersion); Done(); });
			var feedback = Ui.Label("", null); Note(feedback);
			var test = Ui.Button("Send test email", null, false); actions.Controls.Add(test);
			test.Click += async delegate {
				MailReportSettings draft;
				// Validation errors and missing-password errors show in the feedback label, and
				// nothing is sent.
				try { draft = readForm(); draft.Validate(true); } catch (Exception ex) { feedback.Text = ex.GetBaseException().Message; return; }
				test.Enabled = false; feedback.Text = "Sending a test email using the values above…";
				try {
					// Sending runs off the UI thread. The dialog may close during the await, so
					// each control update checks IsDisposed first.
					await Task.Run(() => MailReports.Send(draft, "PrireLix test email", "Your SMTP server accepted a test message from PrireLix."));
					if (!IsDisposed) feedback.Text = "SMTP server accepted the test email.";
				} catch (Exception ex) { if (!IsDisposed) feedback.Text = "Could not send the test email. " + ex.GetBaseException().Message; }
				finally { if (!IsDisposed) test.Enabled = true; }
			};
		}
	}
	internal sealed class ProductInfoDialog : FormBase {
		const string SupportEmail = "support@helpdesk.example";

		internal ProductInfoDialog(bool support) : base(support ? "Dradetec support" : "About PrireLix", 310) {
			// Major, minor and build parts of the assembly version.
			var version = typeof(ProductInfoDialog).Assembly.GetName().Version.ToString(3);
			if (support) {
				Note(Ui.Label("For help with installation, licensing or retention jobs, email Dradetec Support and include your Retain version.", null));
				Row("Support email", new TextBox { Text = SupportEmail, ReadOnly = true });
				Row("Retain version", Ui.Label(version, Ui.Bold));
				actions.Controls.Add(Ui.Button("Open email app", delegate {
					// The subject is URL-escaped for the mailto link, and the shell opens the
					// default mail app.
					Process.Start(new ProcessStartInfo("mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString("PrireLix " + version + " support")) { UseShellExecute = true });
				}, true));
			} else {
				Row("Product", Ui.Label("PrireLix", Ui.Bold));
				Row("Version", Ui.Label(version, null));
				Row("Publisher", Ui.Label("Dradetec", null));
				Note(Ui.Label("Automates retention for backup folders using the PrireLix Windows service.", null));
			}
			var close = Ui.Button("Close", Close, !support);
			// Setting this as CancelButton lets Escape close the dialog.
			close.DialogResult = DialogResult.Cancel; actions.Controls.Add(close); CancelButton = close;
		}
	}
}
