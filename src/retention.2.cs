using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrireLix {
	/// <summary>
	/// Keeps an account name and a password encrypted with DPAPI at machine scope, so any user of
	/// this machine can decrypt it but other machines cannot.
	/// </summary>
	public class Login {
		public string Account = "";
		public string ProtectedPassword = "";
		public string Password() {
			if (string.IsNullOrEmpty(ProtectedPassword)) return "";
			// The decrypted bytes are zeroed once decoded; the returned string is not.
			byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.LocalMachine);
			try { return System.Text.Encoding.UTF8.GetString(data); } finally { Array.Clear(data, 0, data.Length); }
		}
		/// <summary>
		/// A blank name with a blank password clears the login. A blank password keeps the previous
		/// login only if the trimmed name matches it exactly; a new name needs a password. A null
		/// password throws.
		/// </summary>
		public static Login From(string name, string password, Login previous) {
			name = (name ?? "").Trim();
			if (name.Length == 0 && password.Length > 0) throw new Exception("Enter the account name for this password.");
			if (name.Length == 0) return new Login();
			if (password.Length == 0 && previous != null && previous.Account == name) return previous;
			if (password.Length == 0) throw new Exception("Enter the password for the new account.");
			byte[] data = System.Text.Encoding.UTF8.GetBytes(password);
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
		/// The next check falls one day after the validation time.
		/// </summary>
		internal void RecordValidation(DateTime now) {
			LastSuccessfulValidation = now.Ticks;
			NextLicenceCheck = now.AddDays(1).Ticks;
			ValidationStatus = "Licence validated.";
		}
		internal void ClearOnlineLicence() {
			OnlineKey = "";
			LastSuccessfulValidation = NextLicenceCheck = 0;
			ValidationStatus = "";
		}
	}
	internal sealed class MailReportDialog : FormBase {
		internal MailReportDialog(Store store) : base("Email reports", 610) {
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
			// Reads the current fields without saving, so the test email uses unsaved values.
			// Login.From throws on incomplete credentials.
			Func<MailReportSettings> readForm = () => new MailReportSettings { Enabled = enabled.Checked, FailuresOnly = failures.Checked, Host = host.Text.Trim(), Port = (int)port.Value, StartTls = tls.Checked, Sender = sender.Text.Trim(), Recipients = recipients.Text.Trim(), Credential = Login.From(account.Text, password.Text, saved.Credential) };
			// Saves against the version read when the dialog opened.
			Buttons(delegate { store.SaveMailReports(readForm(), snapshot.MailReportsVersion); Done(); });
			var feedback = Ui.Label("", null); Note(feedback);
			var test = Ui.Button("Send test email", null, false); actions.Controls.Add(test);
			test.Click += async delegate {
				MailReportSettings draft;
				// Input errors appear inline and nothing is sent.
				try { draft = readForm(); draft.Validate(true); } catch (Exception ex) { feedback.Text = ex.GetBaseException().Message; return; }
				test.Enabled = false; feedback.Text = "Sending a test email using the values above…";
				try {
					// Sends off the UI thread; the dialog can close meanwhile, hence the
					// IsDisposed checks.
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
			// ToString(3) drops the revision, giving for example 2.4.1.
			var version = typeof(ProductInfoDialog).Assembly.GetName().Version.ToString(3);
			if (support) {
				Note(Ui.Label("For help with installation, licensing or retention jobs, email Dradetec Support and include your Retain version.", null));
				Row("Support email", new TextBox { Text = SupportEmail, ReadOnly = true });
				Row("Retain version", Ui.Label(version, Ui.Bold));
				actions.Controls.Add(Ui.Button("Open email app", delegate {
					// The subject is escaped so spaces and the version survive in the mailto URL.
					Process.Start(new ProcessStartInfo("mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString("PrireLix " + version + " support")) { UseShellExecute = true });
				}, true));
			} else {
				Row("Product", Ui.Label("PrireLix", Ui.Bold));
				Row("Version", Ui.Label(version, null));
				Row("Publisher", Ui.Label("Dradetec", null));
				Note(Ui.Label("Automates retention for backup folders using the PrireLix Windows service.", null));
			}
			var close = Ui.Button("Close", Close, !support);
			close.DialogResult = DialogResult.Cancel; actions.Controls.Add(close); CancelButton = close;
		}
	}
}
