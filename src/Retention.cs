using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrireLix {
  internal class RunResult {
    internal long Latest, DeletedBytes, TotalBytes, PreviewBytes = -1;
    internal int Deleted, Eligible, Scanned;
    internal bool Estimate, Alert;
    internal string Message = "", Warning = "", ProtectedFolders = "", ResolvedFolder = "";
    internal Action BeforeDelete; internal readonly StringBuilder Details = new StringBuilder();
    internal RunJournal Journal; bool abbreviated;
    internal void Record(RetentionFile f, string action) {
      // Once the report reaches 262,144 characters, only deletion outcomes are still written. The
      // notice is added once.
      if (Details.Length >= 262144 && action != "Deleted" && action != "Delete failed or unconfirmed") { if (!abbreviated) Details.AppendLine("Additional non-deletion details omitted for this large scan. Totals include all files."); abbreviated = true; return; }
      // CR and LF are escaped so a file name cannot start a fake report line.
      Details.Append(action).Append(" | ").Append(f.Stamp.ToString("u")).Append(" | ").Append(f.Size).Append(" B | ").AppendLine(f.Name.Replace("\r", "\\r").Replace("\n", "\\n"));
    }
  }

  internal static class Retention {
    internal static string[] Patterns(string list) {
      if (string.IsNullOrEmpty(list)) return new string[0];
      var result = list.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
      if (result.Length == 0 || result.Any(x => x.IndexOfAny(new[] { '/', '\\' }) >= 0 || x.Any(char.IsControl))) throw new ArgumentException("Use filename patterns separated by semicolons, without folder paths.");
      return result;
    }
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
    /// Files arrive newest first. Each distinct period keeps only its newest file, until count
    /// periods are covered. With Daily=7, that is the newest file from each of the seven latest
    /// days that have files.
    /// </summary>
    private static void Protect(IEnumerable<RetentionFile> sorted, HashSet<RetentionFile> keep, int count, Func<DateTime, long> period) {
      if (count == 0) return; var seen = new HashSet<long>();
      foreach (var f in sorted) if (seen.Add(period(f.Stamp))) { keep.Add(f); if (seen.Count >= count) break; }
    }

    internal static void Apply(Entry e, IEnumerable<RetentionFile> files, bool live, DateTime cutoff, RunResult result, Func<bool> stopping) {
      e.ValidatePolicy();
      string[] includes = Patterns(e.Include), excludes = Patterns(e.Exclude);
      var candidates = new List<RetentionFile>(); var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var f in files) {
        if (stopping()) throw new OperationCanceledException();
        // Bad or duplicate metadata aborts the run during the scan, before any deletion.
        if (string.IsNullOrEmpty(f.Name) || !names.Add(f.Name) || f.Size < 0 || f.Stamp <= DateTime.FromFileTimeUtc(0)) throw new IOException("Invalid or duplicate file metadata. No files were deleted.");
        result.Scanned++; result.TotalBytes += f.Size;
        if (!includes.Any(p => Matches(f.Name, p)) || excludes.Any(p => Matches(f.Name, p))) { result.Record(f, "Filtered"); continue; }
        result.Latest = Math.Max(result.Latest, f.Stamp.Ticks); candidates.Add(f);
      }
      // Ordinal name ties make the order, and so what is kept, the same on every run.
      var sorted = candidates.OrderByDescending(f => f.Stamp).ThenBy(f => f.Name, StringComparer.Ordinal).ToList();
      // The Minimum newest files are kept whatever their age.
      var keep = new HashSet<RetentionFile>(sorted.Take(e.Minimum));
      if (e.Gfs) {
        Protect(sorted, keep, e.Daily, t => t.Date.Ticks);
        // GFS is a fixed global schedule, not rolling days after the most
        // recent backup. The week is the backup's fixed UTC Monday-to-Sunday
        // bucket; weekly count is therefore an exact chronological number of
        // weeks with matching backups. A stale newest backup does not extend
        // or shift any historical week.
        Protect(sorted, keep, e.Weekly, t => t.Date.Ticks / 864000000000L / 7); // Fixed UTC Monday-to-Sunday week bucket.
        Protect(sorted, keep, e.Monthly, t => checked(t.Year * 12 + t.Month));
        Protect(sorted, keep, e.Yearly, t => t.Year);
      }
      var eligible = new List<RetentionFile>();
      foreach (var f in sorted) { if (keep.Contains(f)) result.Record(f, "Kept by minimum or GFS"); else if (f.Stamp >= cutoff) result.Record(f, "Within retention"); else eligible.Add(f); }
      result.Eligible = eligible.Count;
      var warnings = new List<string>();
      // Age-gap protection uses the newest verified matching file alone.
      // Generation counts remain a fixed schedule and are never suspended by
      // this gap.
      if (e.StaleDays > 0 && result.Latest > cutoff.AddDays(e.Days).AddMinutes(5).Ticks) warnings.Add("Future file timestamp. Check clocks before relying on backup freshness. Deletion blocked.");
      if (sorted.Count == 0 && (e.AlertEmpty || e.StaleDays > 0)) warnings.Add("No matching files. Check whether this location is still needed.");
      else if (e.StaleDays > 0 && result.Latest < cutoff.AddDays(e.Days - e.StaleDays).Ticks) warnings.Add("Stale backup protection stopped deletion. No recent matching files.");
      // Exceeding the limit blocks every deletion rather than deleting up to the limit.
      if (e.MaxDelete > 0 && eligible.Count > e.MaxDelete) warnings.Add("Deletion limit exceeded (" + eligible.Count + " candidates, limit " + e.MaxDelete + "). Nothing deleted.");
      result.Alert = warnings.Count > 0; result.Warning = string.Join(" ", warnings);
      if (!live && result.Estimate) result.PreviewBytes = result.Alert ? 0 : eligible.Sum(f => f.Size);
      // Delete oldest first, so a stop or failure mid-run leaves the newer files.
      eligible.Reverse();
      foreach (var f in eligible) {
        if (stopping()) throw new OperationCanceledException();
        if (result.Alert) result.Record(f, "Blocked");
        else if (!live) result.Record(f, "Eligible");
        else {
          // The journal records intent before each delete and confirms after it.
          try { if (result.BeforeDelete != null) result.BeforeDelete(); if (result.Journal != null) result.Journal.Intent(f); f.Delete(); if (result.Journal != null) result.Journal.Confirm(); }
          catch { result.Record(f, "Delete failed or unconfirmed"); throw; }
          result.Deleted++; result.DeletedBytes += f.Size; result.Record(f, "Deleted"); if (result.Journal != null) result.Details.AppendLine("Storage confirmation UTC " + DateTime.UtcNow.ToString("o"));
        }
      }
      // This replaces any earlier warning text.
      if (e.AlertEmpty && result.Deleted > 0 && result.Deleted == sorted.Count) { result.Alert = true; result.Warning = "All matching files from this scan were deleted. Check whether this location is still needed."; }
      result.Message = (live ? "Deletion run. " + result.Deleted + " deleted of " + result.Eligible + " eligible." : "Preview. " + result.Eligible + " eligible. Nothing deleted.") + (result.PreviewBytes < 0 ? "" : " Estimated recovery: " + result.PreviewBytes.ToString("N0") + " bytes.") + (result.Alert ? " " + result.Warning : "");
    }
  }
}
