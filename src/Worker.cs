/*
 * Runs the service's cleanup jobs. RunLoop refreshes online licensing and calls Tick on a fixed
 * interval until the stop event is set. Tick picks each entry that is due or has a pending
 * request, leases it, and claims it inside a store change. It then runs a local, FTP/SFTP or S3
 * scan and writes the results, retry state and history back. Recover runs at startup and marks
 * entries left in the running state by an earlier process as failed. Reports on scheduled runs are
 * collected during a tick and sent together once the tick ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
namespace PrireLix
{
    internal class Worker
    {
        private readonly Store store;
        private readonly Action<MailReportSettings, string, string> sendReport;
        /// <summary>
        /// A null sendReport falls back to MailReports.Send, so callers only pass a delegate to
        /// replace how reports are sent.
        /// </summary>
        internal Worker(Store db, Action<MailReportSettings, string, string> sendReport = null) { store = db; this.sendReport = sendReport ?? MailReports.Send; }
        /// <summary>
        /// Interval is in milliseconds. Each failure is logged and the loop goes on, so one bad
        /// pass does not end the service.
        /// </summary>
        internal void RunLoop(ManualResetEvent stop, int interval)
        {
            store.Log("Service started.");
            while (!stop.WaitOne(0))
            {
                try { OnlineLicensing.Refresh(store, DateTime.UtcNow, false); }
                catch (Exception ex) { store.Log("Licence refresh error: " + ex.GetType().Name); }
                try { Tick(DateTime.UtcNow, () => stop.WaitOne(0)); }
                catch (Exception ex) { store.Log("Worker error: " + ex.GetBaseException().Message); }
                // WaitOne returns true as soon as stop is set, so shutdown does not wait for the
                // full interval.
                if (stop.WaitOne(interval)) break;
            }
            store.Log("Service stopped.");
        }
        /// <summary>
        /// The affected entries are collected inside the change and their history is written
        /// afterwards, outside the store lambda.
        /// </summary>
        internal void Recover()
        {
            RunJournal.Recover(store);
            var interrupted = new List<Entry>();
            store.Change(s =>
            {
                foreach (var entry in s.Entries.Where(x => x.Running))
                {
                    entry.Running = false; entry.Failed = true; entry.Alert = true;
                    // A value of -1 marks the preview size as unknown, the same marker Tick sets
                    // when a run does not complete.
                    entry.PreviewBytes = -1;
                    entry.Message = "Previous run interrupted. Some deletions may have completed. Counts shown are from the previous finished run.";
                    interrupted.Add(entry);
                }
            });
            foreach (var entry in interrupted) store.Record(new HistoryItem { Kind = "Run", Time = DateTime.UtcNow.Ticks, Name = entry.Name, EntryId = entry.Id, Actor = Store.ActorName(), Action = "Interrupted run", Status = "Failed", Message = entry.Message });
        }
        /// <summary>
        /// Checks run in order: ReviewRequired blocks every run, and a pending preview runs even
        /// when the entry or the whole service is paused. For example, a paused entry with Pending
        /// "preview" returns true.
        /// </summary>
        private static bool Ready(Settings s, Entry e, DateTime now)
        {
            if (e.ReviewRequired) return false;
            if (e.Pending == "preview") return true;
            if (s.Paused || e.Paused) return false;
            return e.Pending != "" || e.Due(now) != "";
        }
        internal bool Tick(DateTime now, Func<bool> stop)
        {
            RunJournal.Recover(store);
            var settings = store.Read(); var startedAny = false;
            var completedScheduled = new List<ScheduledMailResult>();
            var tickClock = Stopwatch.StartNew();
            var tickStart = now;
            foreach (var job in settings.Entries)
            {
                if (stop()) break;
                // After the first job starts, now moves forward by the tick's elapsed time, so
                // later entries are checked against the current time and not the tick's start.
                if (startedAny) now = tickStart.Add(tickClock.Elapsed);
                if (!Ready(settings, job, now)) continue;
                FileStream lease;
                // A lease that cannot be taken right away throws IOException, and the entry is
                // skipped for this tick.
                try { lease = store.Lease(job.Id, 0); } catch (System.IO.IOException) { continue; }
                using (lease)
                {
                    var current = store.Read();
                    var entry = current.Entries.FirstOrDefault(x => x.Id == job.Id);
                    // Settings are read again while the lease is held, because the snapshot taken
                    // at the start of the tick may be stale.
                    if (entry == null || !Licence.Current(current).Allows(current, entry) || !Ready(current, entry, now)) continue;
                    var scheduled = entry.Pending == ""; var live = entry.Live && entry.Pending != "preview";
                    var slot = scheduled ? entry.Due(now) : "";
                    // A retry is only one that targets the same slot as the failed run. If a new
                    // slot is due, attempt counts from zero again.
                    bool retrying = scheduled && entry.RetryAt > 0 && slot == entry.ScheduledSlot;
                    var attempt = retrying ? entry.RetryCount : 0;
                    // For example, a scheduled live entry on its second retry gives "Retry 2
                    // deletion".
                    string action = (scheduled ? (retrying ? "Retry " + attempt : "Scheduled") : "Manual") + (live ? " deletion" : " preview");
                    var header = new HistoryItem { Kind = "Run", Name = entry.Name, EntryId = entry.Id, Time = now.ToUniversalTime().Ticks, Actor = scheduled || string.IsNullOrEmpty(entry.PendingActor) ? Store.ActorName() : entry.PendingActor, Action = action, Details = entry.PolicyDescription };
                    bool claimed = false;
                    // The entry is claimed only if it is still ready and its Pending value matches
                    // the one read above. This stops two writers from both starting it.
                    store.Change(s => { var found = Store.Find(s, entry.Id); if (!Ready(s, found, now) || found.Pending != entry.Pending) return; found.Pending = ""; found.PendingActor = ""; found.Running = true; if (scheduled) { found.ScheduledSlot = slot; found.RetryAt = 0; found.RetryCount = attempt; } found.Message = live ? "Deletion running" : "Preview running"; claimed = true; });
                    if (!claimed) continue;
                    var watch = Stopwatch.StartNew();
                    var close = entry.WindowClose(slot);
                    // Exceeding MaxMinutes, or passing the window close on a scheduled run, throws
                    // TimeoutException. That exception is not an OperationCanceledException, so
                    // the run ends as "Error: Maximum job duration reached." rather than as a
                    // stop.
                    Func<bool> cancel = () => { if (entry.MaxMinutes > 0 && watch.Elapsed.TotalMinutes >= entry.MaxMinutes) throw new TimeoutException("Maximum job duration reached."); if (scheduled && tickStart.ToUniversalTime().Add(tickClock.Elapsed) >= close) throw new TimeoutException("Scheduled maintenance window ended."); return stop(); };
                    RunJournal journal = null;
                    // Reads entry.Pending from the copy taken before the claim, which still holds
                    // "preview" even though the stored entry was cleared.
                    var result = new RunResult { Estimate = entry.Pending == "preview", ProtectedFolders = current.ProtectedFolders};
                    result.BeforeDelete = () =>
                    {
                        // Impersonating IntPtr.Zero reverts to the process identity while the
                        // store is read. Disposing the guard restores the caller's identity.
                        WindowsImpersonationContext guard = WindowsIdentity.Impersonate(IntPtr.Zero);
                        try
                        {
                            // Called before deletions. It checks pause state, licence and
                            // protected folders against the latest settings, and throws to block
                            // deletion if any check fails.
                            var latest = store.Read();
                            if (latest.Paused || Store.Find(latest, entry.Id).Paused) throw new InvalidOperationException("Deletion paused.");
                            if (!Licence.Current(latest).Allows(latest, Store.Find(latest, entry.Id))) throw new InvalidOperationException("Licence no longer permits this location.");
                            FolderProtection.Check(entry.Folder, latest.ProtectedFolders);
                            if (result.ResolvedFolder != "") FolderProtection.Check(result.ResolvedFolder, latest.ProtectedFolders);
                        }
                        finally { guard?.Dispose(); }
                    };
                    bool complete = false;
                    try
                    {
                        // Only live runs get a journal, so a preview never marks a deletion as
                        // uncertain.
                        if (live) { journal = RunJournal.Start(store, header); result.Journal = journal; }
                        entry.Validate();
                        FolderProtection.Check(entry.Folder, current.ProtectedFolders);
                        var cutoff = now.ToUniversalTime().AddDays(-entry.Days);
                        // Override takes precedence over the global settings. Any protocol other
                        // than SFTP, FTP or S3 goes to the local scanner.
                        if (entry.Protocol == "SFTP" || entry.Protocol == "FTP") RemoteFiles.Run(entry, entry.Override ?? current.Global, live, cutoff, result, cancel);
                        else if (entry.Protocol == "S3") S3Files.Run(entry, entry.Override ?? current.Global, live, cutoff, result, cancel);
                        else LocalFiles.Run(entry, entry.Override ?? current.Global, live, cutoff, result, cancel);
                        complete = true;
                    }
                    catch (OperationCanceledException) { result.Message = "Stopped during scan."; }
                    catch (Exception ex) { result.Message = "Error: " + ex.GetBaseException().Message; }
                    if (!complete) result.PreviewBytes = -1;
                    store.Change(s =>
                    {
                        var found = Store.Find(s, entry.Id);
                        // Latest and TotalBytes change only on a complete run, so a failed run
                        // keeps the earlier values.
                        if (complete) { found.Latest = result.Latest; found.TotalBytes = result.TotalBytes; }
                        if (journal != null && journal.Uncertain)
                        {
                            // An unconfirmed deletion pauses the entry and clears any retry or
                            // pending request, so nothing runs again until someone checks it.
                            found.Paused = true; found.RetryAt = 0; found.Pending = ""; found.Version++;
                            result.Message += " Unconfirmed deletion attempt. Paused. Check storage and Job history before resuming.";
                        }
                        else if (scheduled && !complete && !stop() && !s.Paused && attempt < entry.Retries)
                        {
                            // For example, with RetryMinutes 10 and a window closing in 5 minutes,
                            // retry falls after close and no retry is set.
                            var retry = tickStart.ToUniversalTime().Add(tickClock.Elapsed).AddMinutes(entry.RetryMinutes);
                            if (retry < close) { found.RetryAt = retry.Ticks; found.RetryCount = attempt+1; result.Message += " Retry scheduled for " + retry.ToString("u") + "."; }
                        }
                        header.DurationMs = watch.ElapsedMilliseconds;
                        header.Status = !complete ? "Failed" : result.Alert ? "Warning" : "Success";
                        header.Message = result.Message;
                        header.Scanned = result.Scanned; header.Eligible = result.Eligible; header.Deleted = result.Deleted; header.DeletedBytes = result.DeletedBytes; header.PreviewBytes = result.PreviewBytes;
                        header.Details = header.Details + "\r\n\r\n" + result.Details;
                        // With a journal, the history event is committed inside the same store
                        // change. Without one, it is recorded after the change.
                        if (journal != null) store.CommitEvent(journal.Id, header);
                        found.Running = false; found.LastRun = now.ToUniversalTime().Ticks;
                        found.Deleted = result.Deleted;
                        found.Eligible = result.Eligible; found.Scanned = result.Scanned; found.PreviewBytes = result.PreviewBytes; found.DeletedBytes = result.DeletedBytes; found.Alert = result.Alert || !complete; found.Failed = !complete; found.Message = result.Message;
                    });
                    if (journal != null) journal.Finish(); else store.Record(header);
                    store.Log(entry.Name + " | " + result.Message + " | deleted=" + result.Deleted);
                    // Mail covers scheduled runs only, and skips a run cut short by a stop.
                    if (scheduled && current.MailReports.Enabled && (!stop() || complete)) completedScheduled.Add(new ScheduledMailResult(entry.Name, now, live, result, !complete));
                    startedAny = true;
                }
            }
            // Runs even when the loop ended early, so results collected before a stop are still
            // sent.
            MailReports.SendScheduled(store, completedScheduled, sendReport);
            return startedAny;
        }
    }
}
