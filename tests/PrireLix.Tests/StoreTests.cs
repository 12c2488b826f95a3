/*
 * Tests Store against a fresh temporary root. Save and Delete must refuse outdated copies, and the
 * Free licence stays bound to one destination. Pausing and protected folders gate Queue, history
 * survives reopening and reports a broken file, and Worker retries a scheduled failure and sends
 * mail reports. Entries are re-read after each change because Save compares against the stored
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    public class StoreTests : TempStore
    {
        [Fact]
        public void SaveRefusesStaleEditsAndKeepsTheNewer()
        {
            Db.Save(Ftp("Configs"));
            // Both copies are read before any edit, so saving one makes the other outdated. Its
            // save and delete must then fail, and the first edit of 90 days stays.
            var stale = Db.Read().Entries.Single(); var concurrent = Db.Read().Entries.Single();
            stale.Days = 90; Db.Save(stale);
            concurrent.Days = 10;
            Assert.ThrowsAny<Exception>(() => Db.Save(concurrent));
            Assert.ThrowsAny<Exception>(() => Db.Delete(concurrent));
            Assert.Equal(90, Db.Read().Entries.Single().Days);
            // Days = 0 fails validation, and the exact Exception type is asserted.
            Assert.Throws<Exception>(() => Db.Save(new Entry { Name = "Bad", Protocol = "FTP", Folder = "ftp://127.0.0.1/backups", Days = 0 }));
        }

        [Fact]
        public void FreeStaysBoundToTheFirstDestination()
        {
            // The first saved location fixes the free destination. A second location in another
            // folder, or moving the first one there, is refused.
            Db.Save(Ftp("First"));
            Assert.Throws<InvalidOperationException>(() => Db.Save(Ftp("Second", "ftp://127.0.0.1/backups/other")));
            var first = Db.Read().Entries.Single(); first.Folder = "ftp://127.0.0.1/backups/other";
            Assert.Throws<InvalidOperationException>(() => Db.Save(first));
            var second = Ftp("Second", "ftp://127.0.0.1/backups/other");
            // Change writes the state directly without Save's checks. This plants a second
            // location that the licence must refuse to allow, queue or choose as free.
            Db.Change(s => s.Entries.Add(second));
            var state = Db.Read();
            Assert.False(Licence.Current(state).Allows(state, Store.Find(state, second.Id)));
            Assert.Throws<InvalidOperationException>(() => Db.Queue(Store.Find(state, second.Id), true));
            Assert.Throws<InvalidOperationException>(() => Db.ChooseFree(Store.Find(state, second.Id)));
            Db.Delete(Store.Find(Db.Read(), second.Id)); Db.Delete(Db.Read().Entries.Single());
            // Even after both locations are deleted, a new Store over the same root refuses the
            // other folder, so the bound destination persists in the stored state.
            Assert.Throws<InvalidOperationException>(() => new Store(Root).Save(Ftp("Redirected", "ftp://127.0.0.1/backups/other")));
        }

        [Fact]
        public void QueueFollowsPauseAndProtectionRules()
        {
            Db.Save(Ftp("Configs"));
            // A global pause refuses deletion runs but accepts previews. Lifting the pause clears
            // the pending preview.
            Db.SetPaused(true);
            var entry = Db.Read().Entries.Single();
            Assert.Throws<InvalidOperationException>(() => Db.Queue(entry, false));
            Db.Queue(entry, true);
            Assert.Equal("preview", Db.Read().Entries.Single().Pending);
            Db.SetPaused(false);
            Assert.Equal("", Db.Read().Entries.Single().Pending);
            // The per-location pause blocks deletion runs for that entry.
            Db.SetPaused(Db.Read().Entries.Single(), true);
            entry = Db.Read().Entries.Single();
            Assert.True(entry.Paused);
            Assert.Throws<InvalidOperationException>(() => Db.Queue(entry, false));
            Assert.Throws<ArgumentException>(() => Db.SetProtectedFolders("relative\\path"));
            Db.SetProtectedFolders("ftp://127.0.0.1/backups");
            // Once the location's folder lies inside a protected folder even previews are refused,
            // and so is saving a location deeper inside it.
            Assert.Throws<InvalidOperationException>(() => Db.Queue(entry, true));
            Assert.Throws<InvalidOperationException>(() => Db.Save(Ftp("Nested", "ftp://127.0.0.1/backups/configs/deeper")));
        }

        [Fact]
        public void HistoryWithActorsSurvivesReopening()
        {
            Db.Save(Ftp("Configs")); Db.SetPaused(Db.Read().Entries.Single(), true);
            var history = new Store(Root).History();
            Assert.Contains(history, h => h.Action == "Added location" && h.Name == "Configs");
            Assert.Contains(history, h => h.Kind == "Audit" && h.Action == "Paused" && h.Actor.Length > 0);
            // The file is named like a history record but holds broken XML. Reading history must
            // report a failed History read item instead of throwing.
            File.WriteAllText(Path.Combine(Root, "History", "0000000000000000001-" + Guid.NewGuid().ToString("N") + ".xml"), "<broken");
            Assert.Contains(new Store(Root).History(), h => h.Action == "History read" && h.Status == "Failed");
        }

        [Fact]
        public void ScheduledFailureRetriesAfterItsDelayAndReports()
        {
            var entry = Unreachable("Remote"); entry.Retries = 1; entry.RetryMinutes = 5;
            Db.Save(entry);
            // Clearing ScheduledSlot leaves the current slot unrecorded, so the first tick starts
            // a scheduled run. Failures-only mail reports are enabled so they can be counted.
            Db.Change(s => { s.Entries.Single().ScheduledSlot = ""; s.MailReports.Enabled = true; s.MailReports.FailuresOnly = true; });
            var reports = new List<string>(); var worker = new Worker(Db, (settings, subject, body) => reports.Add(body));
            var now = DateTime.UtcNow;
            // Tick returns true when it ran something. The first run fails and sets RetryAt, and
            // at 4 minutes the 5-minute delay has not passed. At 6 minutes the retry runs and
            // fails again, so RetryAt clears, RetryCount reaches 1 and each failure yields a
            // report.
            Assert.True(worker.Tick(now, () => false));
            var failed = Db.Read().Entries.Single();
            Assert.True(failed.Failed); Assert.StartsWith("Error:", failed.Message); Assert.True(failed.RetryAt > 0);
            Assert.False(worker.Tick(now.AddMinutes(4), () => false));
            Assert.True(worker.Tick(now.AddMinutes(6), () => false));
            var retried = Db.Read().Entries.Single();
            Assert.Equal(0, retried.RetryAt); Assert.Equal(1, retried.RetryCount);
            Assert.Equal(2, reports.Count); Assert.Contains("Failed.", reports[0]);
            Assert.Contains(Db.History(), h => h.Kind == "Run" && h.Action == "Retry 1 preview" && h.Status == "Failed");
        }
    }
}
