/*
 * Holds one retention job's settings and decides when it runs. Validate trims and checks the
 * identity, protocol and folder fields, then calls ValidatePolicy for filters, limits and
 * schedule. ValidatePolicy also runs alone at the start of Apply. The schedule methods share one
 * model: each calendar day, in UTC or in local time when LocalTime is set, may hold one occurrence
 * named by a yyyy-MM-dd slot id. Slot ids at or before ScheduledSlot are never offered again,
 * except ScheduledSlot itself through a retry. RetentionFile carries one scanned file's name, UTC
 * stamp, size and delete callback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PrireLix {
  public class Entry {
    /// <summary>
    /// Validate rejects any Protocol outside this list, and S3, the URL protocols and local or UNC
    /// paths each get their own folder checks.
    /// </summary>
    public static readonly string[] Protocols = { "Local", "SMB", "NFS", "SFTP", "FTP", "S3" };
    public string Id = Guid.NewGuid().ToString("N"), Name = "", Protocol = "Local";
    public string Folder = "", Region = "us-east-1", HostKey = "", Include = "*", Exclude = "";
    public int Days = 30; public bool Gfs;
    public int Daily = 7, Weekly = 4, Monthly = 12, Yearly = 3;
    public string Frequency = "Daily"; public string Time = "02:00";
    /// <summary>
    /// Weekdays is a bitmask with bit n set for DayOfWeek n, where Sunday is bit 0, so 127 selects
    /// all seven days and 62 selects Monday to Friday.
    /// </summary>
    public bool CatchUp = true, Paused, AlertEmpty; public int Weekdays = 127, MonthDay = 1; public bool LocalTime;
    public int Minimum, MaxDelete, StaleDays;
    public int Retries, RetryMinutes = 15, MaxMinutes; public string WindowEnd = "", ScheduledSlot = "";
    /// <summary>
    /// RetryAt holds UTC ticks of a pending retry, and Due and NextRun ignore it unless it is above
    /// zero.
    /// </summary>
    public int RetryCount; public long RetryAt;
    public bool Alert;
    public string Message = "Awaiting first scan"; public long Latest, LastRun; public int Deleted, Eligible;
    public bool Failed; public long DeletedBytes, TotalBytes; public long PreviewBytes = -1; public int Scanned;
    public string Pending = "", PendingActor = ""; public int Version; public bool Live, ReviewRequired, Running;
    public Login Override;

    internal string ScheduleDescription { get { return Frequency + " " + Time + (LocalTime ? " local" : " UTC") + " weekdays=" + Weekdays + " month day=" + MonthDay + " catch up=" + CatchUp + " end=" + WindowEnd + " retries=" + Retries + " delay minutes=" + RetryMinutes + " maximum minutes=" + MaxMinutes; } }
    internal string PolicyDescription {
      get { return Protocol + " " + Folder + (Protocol == "S3" ? " (" + Region + ")" : "") + "\r\n" + this.ScheduleDescription + "\r\nRetention days=" + Days + " live=" + Live + " paused=" + Paused + "\r\nInclude=" + Include + " exclude=" + Exclude + " minimum=" + Minimum + " max deletions=" + MaxDelete + " stale days=" + StaleDays + " empty alert=" + AlertEmpty + "\r\nGFS=" + Gfs + " daily=" + Daily + " weekly=" + Weekly + " monthly=" + Monthly + " yearly=" + Yearly + "\r\nCredentials=" + (Override == null ? "inherited" : "override"); }
    }

    internal void ValidatePolicy() {
      // An empty include list becomes "*", so every file matches unless excluded. Patterns is
      // called here only so that malformed lists throw.
      Include = (Include ?? "").Trim(); Exclude = (Exclude ?? "").Trim(); if (Include.Length == 0) Include = "*"; Retention.Patterns(Include); Retention.Patterns(Exclude);
      if (Minimum < 0 || Minimum > 1000000000 || MaxDelete < 0 || MaxDelete > 1000000000 || new[] { Daily, Weekly, Monthly, Yearly, StaleDays }.Any(x => x < 0 || x > 36500)) throw new ArgumentException("Check the minimum, maximum, stale age and generation counts.");
      // checked makes an overflowing sum throw rather than wrap.
      if (Gfs && checked(Daily + Weekly + Monthly + Yearly) == 0) throw new ArgumentException("Keep at least one generation when GFS is enabled.");
      WindowEnd = (WindowEnd ?? "").Trim(); DateTime parsedClock;
      // WindowEnd may be blank, meaning no window; otherwise it must be HH:mm and differ from
      // Time. WindowClose treats an earlier end as falling on the next day, and an equal one would
      // close the window at its own start.
      if (Retries < 0 || Retries > 10 || RetryMinutes < 1 || RetryMinutes > 1440 || MaxMinutes < 0 || MaxMinutes > 10080 || (WindowEnd != "" && (WindowEnd == Time || !DateTime.TryParseExact(WindowEnd, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedClock)))) throw new ArgumentException("Check retry settings, maximum duration and optional window end. End time must differ from start.");
      if (!new[] { "Daily", "Weekly", "Monthly", "Manual" }.Contains(Frequency) || !DateTime.TryParseExact(Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedClock) || Weekdays < 0 || Weekdays > 127 || (Frequency == "Weekly" && Weekdays == 0) || MonthDay < 1 || MonthDay > 31) throw new ArgumentException("Choose a valid schedule, including a time in HH:mm format and at least one day for weekly runs.");
    }
    private DateTime? Occurrence(DateTime day) {
      // Monthly days past the month's end clamp to its last day: MonthDay 31 runs on the 30th in a
      // 30-day month and on the 28th or 29th in February.
      if (Frequency == "Manual" || (Frequency == "Weekly" && (Weekdays & (1 << (int)day.DayOfWeek)) == 0) || (Frequency == "Monthly" && day.Day != Math.Min(MonthDay, DateTime.DaysInMonth(day.Year, day.Month)))) return null;
      return WallTime(day, Time);
    }
    private DateTime WallTime(DateTime day, string clock) {
      // The day's date plus the HH:mm clock is built as Unspecified so it can be read either as
      // UTC or as local wall time.
      DateTime wall = DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified).Add(TimeSpan.ParseExact(clock, @"hh\:mm", CultureInfo.InvariantCulture));
      if (!LocalTime) return DateTime.SpecifyKind(wall, DateTimeKind.Utc);
      while (TimeZoneInfo.Local.IsInvalidTime(wall)) wall = wall.AddMinutes(1); // Spring-forward gap: run at the first valid local minute.
      // Ambiguous fall-back times are left to ConvertTimeToUtc, which treats them as standard
      // time.
      return TimeZoneInfo.ConvertTimeToUtc(wall, TimeZoneInfo.Local);
    }
    /// <summary>
    /// Gives the calendar date of an instant in the schedule's own zone, so slot days follow local
    /// midnight when LocalTime is set.
    /// </summary>
    private DateTime Calendar(DateTime utc) { return (LocalTime ? utc.ToLocalTime() : utc.ToUniversalTime()).Date; }
    private static string DayId(DateTime day) { return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Ordinal comparison works because both clocks are fixed-width HH:mm. With Time 22:00 and
    /// WindowEnd 02:00 the window closes at 02:00 the next day; with WindowEnd 23:30 it closes the
    /// same day. No window or no slot means it never closes.
    /// </summary>
    internal DateTime WindowClose(string slot) {
      if (string.IsNullOrEmpty(WindowEnd) || string.IsNullOrEmpty(slot)) return DateTime.MaxValue;
      var day = DateTime.ParseExact(slot, "yyyy-MM-dd", CultureInfo.InvariantCulture);
      return WallTime(string.CompareOrdinal(WindowEnd, Time) < 0 ? day.AddDays(1) : day, WindowEnd);
    }
    /// <summary>
    /// A fresh slot wins over a retry. A retry re-offers ScheduledSlot once RetryAt has passed, but
    /// only while that slot's window is still open.
    /// </summary>
    internal string Due(DateTime utc) {
      string slot = LastSlot(utc, true); if (slot != "") return slot;
      if (!Paused && Frequency != "Manual" && RetryAt > 0 && RetryAt <= utc.ToUniversalTime().Ticks && utc.ToUniversalTime() < WindowClose(ScheduledSlot)) return ScheduledSlot;
      return "";
    }
    internal string LastSlot(DateTime utc, bool dueOnly) {
      if (Frequency == "Manual" || (dueOnly && Paused)) return "";
      // Only the most recent occurrence within 35 days is examined, which reaches back past any
      // monthly date. With dueOnly it yields nothing if that occurrence's window has closed, if
      // catch-up is off and over a minute has passed, or if its id does not sort after
      // ScheduledSlot.
      for (int s = 0; s < 35; s++) { var day = Calendar(utc).AddDays(-s); DateTime? at = Occurrence(day); if (at.HasValue && at.Value <= utc.ToUniversalTime()) { if (dueOnly && (utc.ToUniversalTime() >= WindowClose(DayId(day)) || (!CatchUp && utc.ToUniversalTime() >= at.Value.AddMinutes(1)) || string.CompareOrdinal(DayId(day), ScheduledSlot) <= 0)) return ""; return DayId(day); } }
      return "";
    }
    /// <summary>
    /// Returns now when something is due. Otherwise it returns the earlier of a pending retry
    /// inside its window and the first future occurrence within 35 days whose slot is newer than
    /// ScheduledSlot.
    /// </summary>
    public DateTime? NextRun(DateTime utc) {
      if (Paused || Frequency == "Manual") return null;
      if (Due(utc) != "") return utc.ToUniversalTime();
      DateTime? completionRetry = RetryAt > utc.ToUniversalTime().Ticks && RetryAt < WindowClose(ScheduledSlot).Ticks ? new DateTime(RetryAt, DateTimeKind.Utc) : (DateTime?)null;
      for (int s = 0; s < 35; s++) { var day = Calendar(utc).AddDays(s); DateTime? at = Occurrence(day); if (at.HasValue && at.Value > utc.ToUniversalTime() && string.CompareOrdinal(DayId(day), ScheduledSlot) > 0) return completionRetry.HasValue && completionRetry.Value < at.Value ? completionRetry : at; }
      return null;
    }

    public static string Stamp(DateTime now) { return now.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Shifts two hours back before taking the UTC date, so a run at 01:30 UTC belongs to the
    /// previous day's stamp.
    /// </summary>
    public static string Slot(DateTime utc) { return Stamp(utc.ToUniversalTime().AddHours(-2)); }

    public void Validate() {
      Name = (Name ?? "").Trim(); Folder = (Folder ?? "").Trim(); HostKey = (HostKey ?? "").Trim();
      if (Name.Length == 0 || Name.Length > 160) throw new Exception("Enter a friendly name of up to 160 characters.");
      if (Days < 1 || Days > 36500) throw new Exception("Enter a retention period from 1 to 36,500 whole days.");
      if (!Protocols.Contains(Protocol)) throw new Exception("Choose a supported protocol.");
      if (Override != null && string.IsNullOrWhiteSpace(Override.Account)) throw new Exception("Enter an account name for the override.");
      ValidatePolicy();
      if (Protocol == "S3") { S3Files.Validate(this); return; }
      if (Protocol == "SFTP" || Protocol == "FTP") {
        // The URL scheme must equal the protocol. User info, query and fragment are refused, as
        // the message says, so the folder URL carries no credentials.
        Uri remote; if (!Uri.TryCreate(Folder, UriKind.Absolute, out remote) || !string.Equals(remote.Scheme, Protocol, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(remote.Host) || remote.UserInfo != "" || remote.Query != "" || remote.Fragment != "" || remote.Port == 0 || remote.Port > 65535) throw new Exception("Enter a folder URL without credentials, for example sftp://server/backups/configs.");
        string path = Uri.UnescapeDataString(remote.AbsolutePath);
        // The decoded path must name a folder below the root: "/" alone, backslashes, control
        // characters and "." or ".." segments are refused.
        if (string.IsNullOrWhiteSpace(path.Trim('/')) || path.Any(char.IsControl) || path.Contains("\\") || path.Split('/').Any(p => p == "." || p == "..")) throw new Exception("Choose a specific remote backup folder below the server root.");
        if (Protocol == "SFTP" && (HostKey.Length == 0 || HostKey.Contains("*") || HostKey.Any(char.IsControl))) throw new Exception("Enter the SFTP server's verified SSH host key fingerprint.");
        return;
      }
      // Device and extended-length prefixes, forward slashes and wildcards are rejected before the
      // shape check.
      if (Folder.Length < 3 || Folder.StartsWith(@"\\?\") || Folder.StartsWith(@"\\.\") || Folder.Contains("/") || Folder.IndexOfAny(new[] { '*', '?' }) >= 0) throw new Exception("Enter an absolute Windows folder or UNC share path.");
      // Reading Folder[1] and Folder[2] cannot go out of range because a length of at least 3 was
      // required above.
      bool unc = Folder.StartsWith(@"\\"); if (!unc && (!char.IsLetter(Folder[0]) || Folder[1] != ':' || Folder[2] != '\\')) throw new Exception("Enter an absolute drive or UNC path.");
      if (Protocol == "SMB" && !unc) throw new Exception(@"Use a UNC folder such as \\server\share\backups for SMB.");
      // A colon after the drive or UNC prefix would name an alternate data stream. Segments ending
      // in a space or dot are refused because Windows trims those characters.
      if (Folder.Substring(unc ? 2 : 3).Contains(":") || Folder.Split('\\').Any(p => p == "." || p == ".." || p.EndsWith(" ") || p.EndsWith("."))) throw new Exception("Use a canonical folder path without traversal or alternate streams.");
      Folder = Path.GetFullPath(Folder).TrimEnd('\\');
      // C:\ normalises to C:, which equals its trimmed root, so drive roots are refused here. UNC
      // paths are handled by the share check below.
      if (Folder.Equals(Path.GetPathRoot(Folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && !unc) throw new Exception("Choose a backup folder below the drive root.");
      // After the leading backslashes, at least a server and a share must remain: server\share
      // splits into two parts, a bare server into one.
      if (unc && Folder.Substring(2).Split('\\').Length < 2) throw new Exception("Include the share name.");
      FolderProtection.CheckSystem(Folder);
    }
  }

  /// <summary>
  /// Stamp is normalised to UTC on construction. Apply calls Delete only in live runs that raised
  /// no warning.
  /// </summary>
  internal sealed class RetentionFile {
    internal readonly string Name; internal readonly DateTime Stamp; internal readonly long Size; internal readonly Action Delete;
    internal RetentionFile(string name, DateTime utc, long size, Action delete) { Name = name; Stamp = utc.ToUniversalTime(); Size = size; Delete = delete; }
  }
}
