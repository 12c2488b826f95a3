/*
 * Holds the SMTP report settings, formats one summary per scheduled run, sends reports by email,
 * and provides a dialog for editing the protected-location list. Scheduled runs collect
 * ScheduledMailResult objects. SendScheduled reads the stored settings, appends the runs that pass
 * the FailuresOnly filter, and hands the text to a send delegate whose signature matches Send.
 * Send validates the settings again before it connects, so bad settings surface as
 * ArgumentException rather than as SMTP errors. Report failures are written to the store log and
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PrireLix {
public sealed class MailReportSettings {
	public bool Enabled;
	public bool FailuresOnly;
	public bool StartTls = true;
	public int Port = 587;

	public string Host = "";
	public string Sender = "";
	public string Recipients = "";
	public Login Credential = new Login();

	/// <summary>
	/// Parses one address and rejects it if the parsed address differs from the input, ignoring
	/// case. A value with a display name and an address in angle brackets parses to just the inner
	/// address, so it differs and throws. A case-only difference passes. Malformed input already
	/// fails inside the MailAddress constructor.
	/// </summary>
	static System.Net.Mail.MailAddress Address(string value) {
		var address = new System.Net.Mail.MailAddress(value);
		if(!string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Use plain email addresses without display names.");
		return address;
	}

	/// <summary>
	/// Splits on commas and semicolons and skips blank pieces, so " a , ;b " yields two addresses.
	/// The sequence is lazy: each address is parsed, and may throw, only when enumeration reaches
	/// it.
	/// </summary>
	internal IEnumerable<System.Net.Mail.MailAddress> RecipientAddresses() {
		foreach(var value in Recipients.Split(new[]{',',';'}, StringSplitOptions.RemoveEmptyEntries)) {
			var trimmed = value.Trim();
			if(trimmed.Length > 0) yield return Address(trimmed);
		}
	}

	/// <summary>
	/// With requireConnection false, only the port range and the rule requiring STARTTLS before
	/// credentials are checked, so incomplete settings can still be saved. With true, the host, the
	/// sender and at least one recipient must also be usable.
	/// </summary>
	internal void Validate(bool requireConnection) {
		if(Port < 1 || Port > 65535)
			throw new ArgumentException("Enter an SMTP port from 1 to 65535.");
		if(!StartTls && !string.IsNullOrEmpty(Credential.Account))
			throw new ArgumentException("Enable STARTTLS before using an SMTP username and password.");
		if(!requireConnection) return;
		if(Uri.CheckHostName(Host) == UriHostNameType.Unknown)
			throw new ArgumentException("Enter an SMTP server hostname or IP address.");
		if(string.IsNullOrWhiteSpace(Sender))
			throw new ArgumentException("Enter a sender address.");
		Address(Sender);
		var recipients = false;
		// Enumerating every recipient parses each one, so a bad address later in the list still
		// throws here even after a valid one has been seen.
		foreach(var ignored in RecipientAddresses()) recipients = true;
		if(!recipients)
			throw new ArgumentException("Enter at least one recipient address.");
	}
}

/// <summary>
/// Snapshot of one scheduled run for the report; it copies the counts from RunResult when it is
/// constructed.
/// </summary>
sealed class ScheduledMailResult {
	readonly string name;
	readonly DateTime time;
	readonly bool live;
	readonly int eligible;
	readonly int deleted;
	readonly string outcome;
	internal readonly bool Failed;

	internal ScheduledMailResult(string name, DateTime time, bool live, RunResult result, bool failed) {
		this.name = name; this.time = time; this.live = live; eligible = result.Eligible; deleted = result.Deleted;
		// A warning alert counts as failed for the FailuresOnly filter, but the outcome text still
		// tells the two apart, and an outright failure takes precedence over the warning text.
		Failed = failed || result.Alert;
		outcome = failed ? "Failed. See Retain for details." : result.Alert ? "Warning. " + result.Warning : "Completed.";
	}

	internal void AppendTo(System.Text.StringBuilder report) {
		report.AppendLine(name);
		report.AppendLine("Run time (UTC): " + time.ToUniversalTime().ToString("u"));
		report.AppendLine("Mode: " + (live ? "Deletion" : "Preview"));
		report.AppendLine("Result: " + outcome);
		report.AppendLine("Eligible files: " + eligible);
		report.AppendLine("Deleted files: " + deleted);
		report.AppendLine();
	}
}

static class MailReports {
	/// <summary>
	/// Builds and sends one plain-text message over the network with a 10000 millisecond timeout.
	/// Both the message and the client are disposed even when sending throws.
	/// </summary>
	internal static void Send(MailReportSettings settings, string subject, string body) {
		settings.Validate(true);
		using(var message = new System.Net.Mail.MailMessage())
		using(var client = new System.Net.Mail.SmtpClient(settings.Host, settings.Port)) {
			message.From = new System.Net.Mail.MailAddress(settings.Sender);
			foreach(var recipient in settings.RecipientAddresses()) message.To.Add(recipient);
			message.Subject = subject;
			message.Body = body;
			message.BodyEncoding = System.Text.Encoding.UTF8;
			client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
			// EnableSsl makes SmtpClient upgrade the connection with STARTTLS, which is why
			// Validate refuses credentials while it is off.
			client.EnableSsl = settings.StartTls;
			client.Timeout = 10000;
			client.UseDefaultCredentials = false;
			// Credentials are set only when an account is named; otherwise the client sends
			// without authenticating, because default credentials are turned off above.
			if(!string.IsNullOrEmpty(settings.Credential.Account))
				client.Credentials = new System.Net.NetworkCredential(settings.Credential.Account, settings.Credential.Password());
			client.Send(message);
		}
	}

	/// <summary>
	/// Returns quietly when there are no results, when reporting is disabled, or when the filter
	/// leaves nothing to include. A batch of only successful runs with FailuresOnly set therefore
	/// sends no email.
	/// </summary>
	internal static void SendScheduled(Store store, List<ScheduledMailResult> results, Action<MailReportSettings,string,string> send) {
		if(results.Count == 0) return;
		try {
			var settings = store.Read().MailReports;
			if(!settings.Enabled) return;
			var report = new System.Text.StringBuilder("PrireLix scheduled run report\r\n\r\n");
			var included = 0;
			foreach(var result in results)
				if(!settings.FailuresOnly || result.Failed) { result.AppendTo(report); included++; }
			if(included == 0) return;
			send(settings, "PrireLix scheduled run report", report.ToString());
			store.Log("Scheduled email report sent.");
		} catch(System.Net.Mail.SmtpException error) {
			store.Log("Scheduled email report failed (" + error.StatusCode + "). Check Email reports settings and SMTP server.");
		} catch(Exception error) {
			store.Log("Scheduled email report failed (" + error.GetType().Name + "). Check Email reports settings.");
		}
	}
}

/// <summary>
/// Edits the protected-location list as multiline text, keeping the text loaded at opening as a
/// baseline.
/// </summary>
sealed class ProtectedDialog : FormBase {
	internal ProtectedDialog(Store store) : base("Protected locations", 480) {
		var original = store.Read().ProtectedFolders;
		Note(Ui.Label("Retain blocks scans of these locations and their descendants. Enter one absolute Windows path or storage URL per line. Include each alias separately. Never include credentials. Changes apply to future scans. Active runs may finish.", null));
		var paths = new TextBox{Text = original, Multiline = true, AcceptsReturn = true, Height = 180, ScrollBars = ScrollBars.Both, WordWrap = false, MaxLength = 0};
		Row("Protected paths", paths);
		Note(Ui.Label("Examples include D:\\Archive, \\\\server\\share\\legal and https://endpoint/bucket/hold/. Built-in root and system folder restrictions always apply.", null));
		Buttons(delegate {
			// If the stored list no longer matches that baseline, another window saved in between,
			// so saving is refused rather than overwriting those changes.
			if(store.Read().ProtectedFolders != original)
				throw new InvalidOperationException("The list changed in another window. Reopen it to review the latest paths.");
			// Confirmation is asked only when the trimmed text actually changed; declining returns
			// without saving and without calling Done.
			if(original.Trim() != paths.Text.Trim() && !Ui.Confirm(this, "Change protected locations?", "Removing protection may allow scheduled deletion to resume. Review matching locations and pause them first if needed.", "Save changes")) return;
			store.SetProtectedFolders(paths.Text);
			Done();
		});
	}
}
}
