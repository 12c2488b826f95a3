/*
 * Stores settings and audit history as XML files under a root folder, and serialises access across
 * processes with exclusive lock files. Lease opens a named .lock file that nobody else may share,
 * retrying until a timeout. Change holds the settings lock while it reads, applies a delegate,
 * writes through a temp file and audits licence changes. The per-entry edits take the entry's own
 * lock, then the settings lock, and compare the caller's Version with the stored one. They write a
 * history record once the change is saved. FolderProtection turns paths and URLs into comparable
 * keys for protection checks, and LaunchSupport copies, exports and imports entry policies, probes
 * a location and posts to the licensing service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;

namespace PrireLix
{
	internal class Store
	{
		internal readonly string Root;
		/// <summary>
		/// Keyed by full history file path. Only records that parsed are cached, so an unreadable
		/// file is read again on every History call.
		/// </summary>
		private readonly Dictionary<string, HistoryItem> cachedHistory =
			new Dictionary<string, HistoryItem>();

		internal static string ActorName()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return identity.Name;
		}

		internal Store(string root) { Root = root; }
		private string HistoryDir { get { return Path.Combine(Root, "History"); } }
		/// <summary>
		/// The name filter accepts only the pattern Record produces, 19 digits, a hyphen and 32
		/// lowercase hex digits, so temp files are skipped. Because the tick count is zero-padded
		/// to 19 digits, ordinal descending order lists the newest files first.
		/// </summary>
		private IEnumerable<string> HistoryPaths()
		{
			return Directory.GetFiles(HistoryDir, "*.xml")
				.Where(x => Regex.IsMatch(
					Path.GetFileName(x), @"\A[0-9]{19}-[0-9a-f]{32}\.xml\z"))
				.OrderByDescending(x => x, StringComparer.Ordinal);
		}
		internal List<HistoryItem> History()
		{
			// Waits up to 1.8 s for the history lock and throws IOException if it stays busy. The
			// lock also guards cachedHistory.
			using (Lease("history", 1800)) {
				List<HistoryItem> all = new List<HistoryItem>();
				if (!Directory.Exists(HistoryDir)) return all;
				string[] paths = HistoryPaths().ToArray();
				// Removes cached items whose files were pruned or deleted since the last call.
				foreach (string old in cachedHistory.Keys.Except(paths).ToArray())
					cachedHistory.Remove(old);
				foreach (string path in paths) {
					HistoryItem item;
					// XmlSerializer reports bad XML as InvalidOperationException. That case yields
					// an uncached placeholder dated by the file's write time, while I/O errors
					// propagate.
					if (!cachedHistory.TryGetValue(path, out item)) try {
						using (XmlReader r = XmlReader.Create(path, new XmlReaderSettings {
							DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
						})) item = (HistoryItem)HistorySerializer.Deserialize(r);
						cachedHistory[path] = item;
					} catch (InvalidOperationException) { item = new HistoryItem {
						Time = File.GetLastWriteTimeUtc(path).Ticks,
						Action = "History read", Status = "Failed",
						Message = "Unreadable history record " + Path.GetFileName(path)
					}; }
					all.Add(item);
				}
				// Sorts by the stored Time rather than by file name, so placeholders fall where
				// their write time places them.
				return all.OrderByDescending(x => x.Time).ToList();
			}
		}
		internal void Audit(string action, string message)
		{
			AuditEntry(null, action, message, "");
		}
		/// <summary>
		/// A null entry means a store-wide event, recorded with a fixed name and an empty EntryId.
		/// </summary>
		private void AuditEntry(Entry e, string action, string message, string details)
		{
			Record(new HistoryItem {
				Time = DateTime.UtcNow.Ticks,
				Name = e == null ? "Retain" : e.Name,
				EntryId = e == null ? "" : e.Id,
				Actor = ActorName(), Action = action, Message = message,
				Details = details
			});
		}
		/// <summary>
		/// The id is the 19-digit UTC tick count plus a GUID; ticks 638000000000000000 give
		/// "0638000000000000000-" followed by 32 hex digits. Any exception is caught and logged, so
		/// a failed history write does not fail the caller.
		/// </summary>
		internal void Record(HistoryItem item)
		{
			try {
				CommitEvent(DateTime.UtcNow.Ticks.ToString("D19") + "-" +
					Guid.NewGuid().ToString("N"), item);
			} catch (Exception ex) {
				Log("History write failed for " + item.Action + ": " + ex.GetType().Name);
			}
		}
		private static readonly XmlSerializer HistorySerializer =
			new XmlSerializer(typeof(HistoryItem));
		internal string JournalDir { get { return Path.Combine(Root, "PendingRuns"); } }
		/// <summary>
		/// DTDs are prohibited and no resolver is set, so the reader does not expand or fetch
		/// external entities.
		/// </summary>
		internal static HistoryItem ReadEvent(Stream input)
		{
			using (XmlReader r = XmlReader.Create(input, new XmlReaderSettings {
				DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
			})) return (HistoryItem)HistorySerializer.Deserialize(r);
		}
		/// <summary>
		/// Serialises the item with the shared serializer and returns the bytes as one Base64
		/// string.
		/// </summary>
		internal static string EncodeEvent(HistoryItem item)
		{
			using (MemoryStream m = new MemoryStream()) {
				HistorySerializer.Serialize(m, item);
				return Convert.ToBase64String(m.ToArray());
			}
		}
		/// <summary>
		/// Keyed by id: if the file already exists, the stored record is returned and item is
		/// ignored, so retrying an id does not duplicate it.
		/// </summary>
		internal HistoryItem CommitEvent(string id, HistoryItem item)
		{
			using (Lease("history", 3000)) {
				Directory.CreateDirectory(HistoryDir);
				string path = Path.Combine(HistoryDir, id + ".xml");
				if (File.Exists(path)) {
					using (FileStream f = File.OpenRead(path)) return ReadEvent(f);
				}
				// Writes to a uniquely named temp file and flushes it to disk before moving it
				// into place, so readers never see a half-written record.
				string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
				using (FileStream f = new FileStream(tmp, FileMode.CreateNew,
					FileAccess.Write, FileShare.None)) {
					HistorySerializer.Serialize(f, item); f.Flush(true);
				}
				File.Move(tmp, path);
				// Keep the newest 500 records plus any record still referenced
				// by a pending run journal.
				foreach (string old in HistoryPaths().Skip(500))
					if (!File.Exists(Path.Combine(JournalDir,
					    Path.GetFileNameWithoutExtension(old) + ".wal")))
						File.Delete(old);
				return item;
			}
		}

		private string FileName { get { return Path.Combine(Root, "workspace.xml"); } }
		/// <summary>
		/// Opening the lock file with FileShare.None makes any second open, from any process, throw
		/// IOException. The call retries every 40 ms until timeout milliseconds have passed and
		/// then throws a user-facing IOException. The lock lasts until the caller disposes the
		/// returned stream, and the file itself stays on disk.
		/// </summary>
		internal FileStream Lease(string name, int timeout)
		{
			DateTime until = DateTime.UtcNow.AddMilliseconds(timeout);
			while (true) {
				try {
					return new FileStream(Path.Combine(Root, name + ".lock"),
						FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				} catch (IOException) {
					if (DateTime.UtcNow >= until)
						throw new IOException("Another operation is using this entry." +
							" Try again when it finishes.");
					Thread.Sleep(40);
				}
			}
		}
		/// <summary>
		/// The caller must already hold the settings lease. A missing file yields a new Settings,
		/// and Licence.RestoreFreeBinding runs on every loaded copy.
		/// </summary>
		private Settings ReadUnlocked()
		{
			if (!File.Exists(FileName)) return new Settings();
			using (FileStream f = new FileStream(FileName, FileMode.Open,
				FileAccess.Read, FileShare.Read)) {
				Settings s = (Settings)Serializer.Deserialize(f);
				Licence.RestoreFreeBinding(s);
				return s;
			}
		}
		internal Settings Read()
		{
			using (Lease("settings", 1800)) return ReadUnlocked();
		}
		// One lock covers read, change and write.
		internal void Change(Action<Settings> work)
		{
			using (Lease("settings", 3000)) {
				Settings s = ReadUnlocked();
				// Captures licence state before the delegate runs, so the audit below can tell
				// whether work changed it.
				bool licensed = !string.IsNullOrEmpty(s.Token);
				bool onlineLicensed = !string.IsNullOrEmpty(s.OnlineKey);
				string onlineKey = s.OnlineKey;
				// If work throws, nothing has been written yet and the file stays as it was.
				work(s);
				// The temp file sits in Root, on the same volume as the target, so Replace or Move
				// can swap it in.
				string temp = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".tmp");
				try {
					using (FileStream f = new FileStream(temp, FileMode.CreateNew,
						FileAccess.Write, FileShare.None)) {
						Serializer.Serialize(f, s); f.Flush(true);
					}
					if (File.Exists(FileName)) File.Replace(temp, FileName, null);
					else File.Move(temp, FileName);
				}
				finally { if (File.Exists(temp)) File.Delete(temp); }
				// Audits when the token appears or disappears, or the online key appears,
				// disappears or changes value. This happens while the settings lock is still held,
				// which is possible because history uses its own lock file.
				if (licensed != !string.IsNullOrEmpty(s.Token) ||
				    onlineLicensed != !string.IsNullOrEmpty(s.OnlineKey) ||
				    onlineKey != s.OnlineKey)
					Audit("Licence changed", string.IsNullOrEmpty(s.Token)
						? "Returned to Free." : "Licence installed or replaced.");
			}
		}
		/// <summary>
		/// Throws a plain Exception when the id is gone, for example after another manager deleted
		/// the entry.
		/// </summary>
		internal static Entry Find(Settings s, string id)
		{
			Entry e = s.Entries.FirstOrDefault(x => x.Id == id);
			if (e == null) throw new Exception("This backup entry has been removed." +
				" Refresh the list.");
			return e;
		}
		// Legacy Free used a parent share. When the edited location is a
		// subfolder of that share, bind Free to the subfolder instead.
		private static bool NarrowLegacyShare(Settings s, Entry old,
			Entry edit)
		{
			// hasShare holds only for exactly \\server\share. For example, "\\srv\backups\" trims
			// to "\\srv\backups", whose remainder "srv\backups" splits into 2 parts, while
			// "\\srv\backups\sub" splits into 3.
			string root = (s.FreeFolder ?? "").TrimEnd('\\');
			bool hasShare = root.StartsWith(@"\\") &&
				root.Substring(2).Split('\\').Length == 2;
			// Narrows only when the protocols match, the new folder lies below the share, and any
			// existing entry was the one bound to Free.
			if (!hasShare || edit.Protocol != s.FreeProtocol ||
			    !edit.Folder.StartsWith(root + @"\",
			    StringComparison.OrdinalIgnoreCase) ||
			    (old != null && !Licence.SameDestination(old, s.FreeProtocol, s.FreeFolder)))
				return false;
			if (edit.Live) throw new InvalidOperationException(
				"Turn deletion off before moving this legacy share to a dedicated subfolder." +
				" Preview it before enabling deletion.");
			// Points Free at the subfolder and clears FreeId.
			s.FreeFolder = edit.Folder; s.FreeId = ""; return true;
		}
		internal void Save(Entry edit)
		{
			// ParseExact throws FormatException unless the id is 32 hex digits, checked before the
			// id becomes a lock file name.
			edit.Validate();
			Guid.ParseExact(edit.Id, "N");
			string previous = null;
			// Takes the entry lock for 250 ms and then the settings lock, the order every
			// per-entry method uses. previous is set only when an existing entry is replaced.
			using (Lease(edit.Id, 250)) Change(delegate(Settings s) {
				FolderProtection.Check(edit.Folder, s.ProtectedFolders);
				Entry old = s.Entries.FirstOrDefault(x => x.Id == edit.Id);
				// Checks that the entry is unchanged since it was read: a new entry must arrive
				// with Version 0.
				if ((old == null ? 0 : old.Version) != edit.Version)
					throw new Exception("Another manager changed this entry." +
						" Reopen it to edit its current settings.");
				// Without Professional, a new entry is accepted only while the list is empty. An
				// edit may change destination only through NarrowLegacyShare.
				if (!Licence.Current(s).Pro) {
					if (old == null) {
						if (s.Entries.Count > 0)
							throw new InvalidOperationException(
							"Free is locked to one backup destination. Changing destinations requires Professional.");
						NarrowLegacyShare(s, null, edit);
						Licence.BindFree(s, edit);
					} else if (!Licence.SameDestination(edit, old.Protocol, old.Folder) &&
					    !NarrowLegacyShare(s, old, edit))
						throw new InvalidOperationException(
							"Free is locked to one backup destination. Changing destinations requires Professional.");
				}
				if (old == null) {
					edit.ScheduledSlot = edit.LastSlot(DateTime.UtcNow, false);
					edit.Version = 1; edit.Pending = ""; edit.PendingActor = "";
					edit.Running = false;
					s.Entries.Add(edit);
				} else {
					previous = old.Name + "\r\n" + old.PolicyDescription;
					bool destinationChanged = old.Folder != edit.Folder ||
						old.Protocol != edit.Protocol;
					// The next slot is recomputed when the destination, the schedule text or the
					// paused state changes. Otherwise the old slot is kept.
					edit.ScheduledSlot = destinationChanged ||
						old.ScheduleDescription != edit.ScheduleDescription ||
						old.Paused != edit.Paused ?
						edit.LastSlot(DateTime.UtcNow, false) : old.ScheduledSlot;
					// A new destination clears counters, alerts and the message, because the old
					// scan results no longer apply.
					edit.Latest = destinationChanged ? 0 : old.Latest;
					edit.LastRun = destinationChanged ? 0 : old.LastRun;
					edit.Deleted = destinationChanged ? 0 : old.Deleted;
					edit.Eligible = destinationChanged ? 0 : old.Eligible;
					edit.Scanned = destinationChanged ? 0 : old.Scanned;
					edit.TotalBytes = destinationChanged ? 0 : old.TotalBytes;
					edit.DeletedBytes = destinationChanged ? 0 : old.DeletedBytes;
					edit.PreviewBytes = -1; edit.Alert = !destinationChanged && old.Alert;
					edit.Failed = !destinationChanged && old.Failed;
					edit.Message = destinationChanged ? "Awaiting first scan" : old.Message;
					edit.Pending = ""; edit.PendingActor = ""; edit.Running = false;
					// checked makes Version overflow throw instead of wrapping to a negative
					// value.
					edit.Version = checked(old.Version + 1);
					edit.RetryAt = 0;
					edit.RetryCount = 0;
					// Replaces the entry at the same index, so the list keeps its order.
					s.Entries[s.Entries.IndexOf(old)] = edit;
				}
			});
			// Details list the previous name and policy before the current policy, or only the
			// current policy for a new entry.
			AuditEntry(edit, previous == null ? "Added location" : "Edited location",
				edit.Name, (previous == null ? "" : "Previous\r\n" + previous +
				"\r\n\r\nCurrent\r\n") + edit.PolicyDescription);
		}
		/// <summary>
		/// Removes only the settings entry, and only when Version matches.
		/// </summary>
		internal void Delete(Entry edit)
		{
			using (Lease(edit.Id, 250)) Change(delegate(Settings s) {
				Entry old = Find(s, edit.Id);
				if (old.Version != edit.Version)
					throw new Exception("This entry changed. Refresh and try again.");
				s.Entries.Remove(old);
			});
			AuditEntry(edit, "Removed location", "Backup files were left in place.",
				edit.PolicyDescription);
		}
		/// <summary>
		/// Refused once Professional is active. Binding Free also clears queued work on every
		/// entry, including the chosen one.
		/// </summary>
		internal void ChooseFree(Entry entry)
		{
			using (Lease(entry.Id, 250)) Change(delegate(Settings s) {
				Entry old = Find(s, entry.Id);
				if (old.Version != entry.Version)
					throw new InvalidOperationException(
						"Location changed. Reopen Licensing.");
				if (Licence.Current(s).Pro)
					throw new InvalidOperationException(
						"Professional is already active.");
				Licence.BindFree(s, old);
				// Clear any queued runs.
				foreach (Entry other in s.Entries) other.Pending = "";
			});
			AuditEntry(entry, "Selected Free location", entry.Name, "");
		}
		/// <summary>
		/// A preview may be queued while paused, but a real run is refused if either the whole
		/// store or the entry is paused.
		/// </summary>
		internal void Queue(Entry edit, bool preview)
		{
			using (Lease(edit.Id, 250)) Change(delegate(Settings s) {
				Entry old = Find(s, edit.Id);
				if (old.Version != edit.Version)
					throw new Exception("This entry changed. Refresh and try again.");
				if (!Licence.Current(s).Allows(s, old))
					throw new InvalidOperationException(
						"Free is locked to one backup destination. Changing destinations requires Professional.");
				if (old.ReviewRequired) throw new InvalidOperationException(
					"Edit and save this imported location after reviewing its destination and credentials.");
				if (!preview) {
					if (s.Paused || old.Paused) throw new InvalidOperationException(
						"Resume this location before running it. Preview is available while paused.");
				}
				FolderProtection.Check(old.Folder, s.ProtectedFolders);
				old.Pending = preview ? "preview" : "run";
				old.PendingActor = ActorName();
				// A run on an entry that is not Live only previews, so its message says so.
				old.Message = (preview || !old.Live) ? "Preview queued" : "Deletion queued";
			});
			AuditEntry(edit, preview ? "Preview requested" : "Manual run requested", edit.Name, "");
		}
		internal void SetPaused(Entry entry, bool paused)
		{
			// Hold the location's own lock while changing it.
			using (Lease(entry.Id, 250)) Change(delegate(Settings s) {
				Entry live = Find(s, entry.Id);
				if (live.Version != entry.Version)
					throw new InvalidOperationException(
						"Location changed. Refresh and try again.");
				// Pausing always proceeds, but resuming needs a reviewed import.
				if (!paused && live.ReviewRequired) throw new InvalidOperationException(
					"Review and save the imported location before resuming.");
				// Bumping Version makes stale editors fail their version check in Save.
				live.Paused = paused; live.Version = checked(live.Version + 1);
				live.Pending = ""; live.PendingActor = "";
				// Missed runs are not backfilled; the next run is the next
				// scheduled slot.
				live.ScheduledSlot = live.LastSlot(DateTime.UtcNow, false);
				live.RetryAt = 0; live.RetryCount = 0;
			});
			AuditEntry(entry, paused ? "Paused" : "Resumed",
				"Location schedule and manual runs.", "");
		}
		/// <summary>
		/// Takes only the settings lock and leaves entry Versions unchanged. Queued work is kept
		/// for entries that are running and cleared for the rest.
		/// </summary>
		internal void SetPaused(bool paused)
		{
			Change(delegate(Settings s) {
				s.Paused = paused;
				foreach (Entry e in s.Entries) {
					if (!e.Running) { e.Pending=""; e.PendingActor=""; }
					e.ScheduledSlot=e.LastSlot(DateTime.UtcNow,false); e.RetryAt=0; e.RetryCount=0;
				}
			});
			Audit(paused ? "Paused all locations" : "Resumed all locations",
				"Active scans may finish. Missed paused runs are skipped.");
		}
		/// <summary>
		/// Every line goes through Key before the lock is taken, so one bad line throws
		/// ArgumentException and stores nothing. The raw trimmed text is what gets saved.
		/// </summary>
		internal void SetProtectedFolders(string paths)
		{
			paths = (paths ?? "").Trim();
			foreach (string p in FolderProtection.Lines(paths)) FolderProtection.Key(p);
			Change(delegate(Settings s) { s.ProtectedFolders = paths; });
			Audit("Protected locations changed",
				paths.Length == 0 ? "Custom list cleared." : paths);
		}
		/// <summary>
		/// Applies only if GlobalVersion still equals the version the caller read.
		/// </summary>
		internal void Global(Login login, int version)
		{
			Change(delegate(Settings s) {
				if (s.GlobalVersion != version)
					throw new Exception("The global credential changed. Reopen it and try again.");
				s.Global = login; s.GlobalVersion = checked(s.GlobalVersion + 1);
			});
			Audit("Global credentials changed",
				string.IsNullOrEmpty(login.Account)
					? "Using service identity." : "Stored account updated.");
		}
		internal void SaveMailReports(MailReportSettings settings, int version)
		{
			// Validates before locking, so invalid settings never reach the file.
			settings.Validate(settings.Enabled);
			Change(delegate(Settings s) {
				if (s.MailReportsVersion != version)
					throw new InvalidOperationException(
						"Email settings changed in another window. Reopen Email reports and try again.");
				s.MailReports = settings;
				s.MailReportsVersion = checked(s.MailReportsVersion + 1);
			});
			Audit("Email settings changed", settings.Enabled
				? "Scheduled reports enabled." : "Scheduled reports disabled.");
		}
		/// <summary>
		/// Above 1048576 bytes the log moves to service.log.1, replacing the older copy, so at most
		/// two files exist. Line breaks inside text become spaces, keeping one line per call. I/O
		/// errors, a 500 ms lease timeout among them, and access errors are ignored.
		/// </summary>
		internal void Log(string text)
		{
			try {
				using (Lease("log", 500)) {
					string file = Path.Combine(Root, "service.log");
					if (File.Exists(file) && new FileInfo(file).Length > 1048576) {
						string old = file + ".1";
						if (File.Exists(old)) File.Delete(old);
						File.Move(file, old);
					}
					File.AppendAllText(file, DateTime.UtcNow.ToString("u") + "  " +
						text.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
				}
			}
			catch (IOException) {} catch (UnauthorizedAccessException) {}
		}

		private static readonly XmlSerializer Serializer =
			new XmlSerializer(typeof(Settings));
		/// <summary>
		/// Program Files plus the application folder; Data under it is the production root.
		/// </summary>
		internal static readonly string InstallDir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PrireLix");
		internal static readonly string Production = Path.Combine(InstallDir, "Data");
	}
	internal static class FolderProtection
	{
		/// <summary>
		/// Splits on CR and LF, trims each line and drops blanks. Null gives no lines.
		/// </summary>
		internal static IEnumerable<string> Lines(string paths)
		{
			return (paths ?? "").Split(new[] { '\r', '\n' },
				StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
				.Where(x => x.Length > 0);
		}
		// Normalises storage URLs and absolute Windows paths to comparable keys.
		internal static string Key(string value)
		{
			Uri remote;
			// Drive and UNC paths parse as file URIs and fall through to the Windows branch.
			if (Uri.TryCreate(value, UriKind.Absolute, out remote) && !remote.IsFile) {
				// Allows only https, sftp and ftp URLs with a host and no credentials, query or
				// fragment.
				if (!new[] { "https", "sftp", "ftp" }.Contains(remote.Scheme) ||
				    string.IsNullOrEmpty(remote.Host) ||
				    remote.UserInfo != "" || remote.Query != "" ||
				    remote.Fragment != "")
					throw new ArgumentException(
						"Enter a folder URL without credentials, query or fragment.");
				int port = remote.Port < 0 && remote.Scheme == "sftp"
					? 22 : remote.Port;
				return remote.Scheme + "://" + remote.Host + ":" + port +
					Uri.UnescapeDataString(remote.AbsolutePath).TrimEnd('/');
			}
			// Anything else must be a UNC path or start with a drive letter, colon and backslash.
			if (!value.StartsWith(@"\\") && (value.Length < 3 ||
			    !char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\'))
				throw new ArgumentException(
					"Enter absolute Windows paths or storage URLs, one per line.");
			// GetFullPath resolves dot segments, so "C:\Data\..\Backups\" becomes "C:/Backups".
			return Path.GetFullPath(value).TrimEnd('\\').Replace('\\', '/');
		}
		/// <summary>
		/// Matches case-insensitively and requires "/" after the parent, so "C:/Backup" does not
		/// cover "C:/Backups".
		/// </summary>
		private static bool Under(string path, string parent)
		{
			return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
				path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// An empty protected list passes. An invalid folder or list line throws ArgumentException
		/// from Key.
		/// </summary>
		internal static void Check(string folder, string paths)
		{
			string key = Key(folder);
			foreach (string parent in Lines(paths))
				if (Under(key, Key(parent)))
					throw new InvalidOperationException(
						"This location is protected in Settings.");
		}
		// Protect against retention changing Windows, program files, Retain
		// data and recycle-bin metadata.
		internal static void CheckSystem(string folder)
		{
			// Rejects a drive or share root itself; "D:\" trims to "D:", which equals its root.
			string root = Path.GetPathRoot(folder).TrimEnd('\\');
			if (folder.TrimEnd('\\').Equals(root, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException(
					"Choose a folder below the drive or share root.");
			string key = Key(folder);
			foreach (string reserved in new[] {
				Environment.GetFolderPath(Environment.SpecialFolder.Windows),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
				Store.Production, Installer.LegacyDir,
				Path.Combine(root + "\\", "System Volume Information"),
				Path.Combine(root + "\\", "$Recycle.Bin")
			}) if (!string.IsNullOrEmpty(reserved) && Under(key, Key(reserved)))
				throw new ArgumentException(
					"Choose a dedicated backup folder outside system and application directories.");
		}
	}
	/// <summary>
	/// Root object of the exported policy XML.
	/// </summary>
	public class PolicyBackup
	{
		public Entry[] Locations;
		public string ProtectedFolders = "";
	}
	internal static class LaunchSupport
	{
		/// <summary>
		/// Copies the listed public fields by name through reflection. Id, Version, credentials and
		/// run state are not copied, and every copy starts paused.
		/// </summary>
		internal static Entry Copy(Entry source)
		{
			Entry e = new Entry();
			foreach (string n in ("Name Protocol Folder HostKey Region Days Include Exclude Minimum" +
				" MaxDelete StaleDays AlertEmpty Gfs Daily Weekly Monthly Yearly Frequency Time" +
				" LocalTime CatchUp Weekdays MonthDay WindowEnd Retries RetryMinutes MaxMinutes")
				.Split(' ')) { FieldInfo f = typeof(Entry).GetField(n);
				f.SetValue(e, f.GetValue(source));}
			e.Paused = true; return e;
		}
		internal static void Export(Settings s, Stream stream)
		{
			new XmlSerializer(typeof(PolicyBackup)).Serialize(stream,
				new PolicyBackup { ProtectedFolders = s.ProtectedFolders,
					Locations = s.Entries.Select(Copy).ToArray() });
		}
		/// <summary>
		/// Reads at most 8,000,000 characters and validates every entry and protected line before
		/// locking, so bad input changes nothing.
		/// </summary>
		internal static void Import(Store db, Stream stream)
		{
			PolicyBackup backup;
			using (XmlReader r = XmlReader.Create(stream, new XmlReaderSettings {
				DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
				MaxCharactersInDocument = 8000000 }))
				backup = (PolicyBackup)new XmlSerializer(typeof(PolicyBackup)).Deserialize(r);
			if (backup.Locations == null) throw new IOException("Missing locations.");
			List<Entry> entries = backup.Locations.Select(Copy).ToList();
			foreach (Entry e in entries) e.Validate();
			foreach (string p in FolderProtection.Lines(backup.ProtectedFolders))
				FolderProtection.Key(p);
			db.Change(delegate(Settings s) {
				bool pro = Licence.Current(s).Pro;
				// With Free, the total must stay at one; one existing plus one imported entry is
				// refused.
				if (!pro && checked(s.Entries.Count + entries.Count) > 1)
					throw new IOException("Free supports one location. No changes made.");
				foreach (Entry e in entries) {
					// s.Entries already holds entries added earlier in this loop, so duplicates
					// inside the file are caught too. A throw here means Change writes nothing.
					if (s.Entries.Any(x => Licence.SameDestination(e, x.Protocol, x.Folder)))
						throw new IOException("Duplicate destination. No changes made.");
					if (!pro) Licence.BindFree(s, e);
					e.Version = 1; e.ReviewRequired = true;
					e.Message = "Imported. Review destination and credentials in Edit, then save before use.";
					s.Entries.Add(e);
				}
				// Appends the imported protected list to the current one without removing repeated
				// lines.
				s.ProtectedFolders = (s.ProtectedFolders + "\r\n" +
					backup.ProtectedFolders).Trim();
			});
			db.Audit("Restored policies", entries.Count + " paused locations imported.");
		}
		// Scheduling is available once the service is installed.
		internal static bool Enabled() { return Installer.Status() != null; }
		/// <summary>
		/// Uses the entry's override login, otherwise the global one, with a cutoff Days before
		/// now. It passes false and a callback that always returns false, then returns the scanned
		/// count.
		/// </summary>
		internal static int Probe(Entry e, Login global)
		{
			RunResult r=new RunResult(); Login login=e.Override??global;
			DateTime cutoff=DateTime.UtcNow.AddDays(-e.Days);
			if(e.Protocol=="S3") S3Files.Run(e,login,false,cutoff,r,()=>false);
			else if(e.Protocol=="FTP"||e.Protocol=="SFTP")
				RemoteFiles.Run(e,login,false,cutoff,r,()=>false);
			else LocalFiles.Run(e,login,false,cutoff,r,()=>false);
			return r.Scanned;
		}
		/// <summary>
		/// Sends a POST with the JSON payload when payload is set, otherwise a GET. Redirects are
		/// off and both timeouts are 8 seconds. The call throws IOException unless the status is
		/// 200 and any declared length is at most 100 bytes.
		/// </summary>
		internal static string Request(string path,string payload)
		{
			System.Net.HttpWebRequest req=(System.Net.HttpWebRequest)System.Net.WebRequest
				.Create("https://licensing.dradetec.com"+path);
			req.AllowAutoRedirect=false; req.Timeout=req.ReadWriteTimeout=8000;
			if(payload!=null){req.Method="POST";req.ContentType="application/json";
				using(StreamWriter w=new StreamWriter(req.GetRequestStream()))w.Write(payload);}
			using(System.Net.HttpWebResponse r=(System.Net.HttpWebResponse)req.GetResponse())
			using(StreamReader s=new StreamReader(r.GetResponseStream())){
				if(r.StatusCode!=System.Net.HttpStatusCode.OK||r.ContentLength>100)
					throw new IOException("Unexpected server response.");
				return s.ReadToEnd().Trim(); }
		}
	}
}
