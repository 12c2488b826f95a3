/*
 * Exercises Retention.Apply on in-memory file lists, with no store or network involved. Files
 * builds five 17-byte files aged 2 to 77 days before a fixed Now, and each file's delete callback
 * records its name in the shared deleted list. Apply clears that list, runs a preview or live pass
 * with a 30-day cutoff and returns the RunResult. The tests cover filters, the minimum kept, the
 * deletion cap, GFS tiers, the stale, future and empty alerts, stopping mid-run and rejected
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    public class RetentionTests
    {
        static readonly DateTime Now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        readonly List<string> deleted = new List<string>();
        /// <summary>
        /// Every file is 17 bytes, so a byte total of 17 means exactly one file.
        /// </summary>
        RetentionFile File(string name, int age) { return new RetentionFile(name, Now.AddDays(-age), 17L, () => deleted.Add(name)); }
        RetentionFile[] Files() { return new[] { File("fresh.BAK", 2), File("older.bak", 35), File("oldest.bak", 65), File("hold1.bak", 66), File("notes.txt", 77) }; }
        RunResult Apply(Entry entry, bool live, RunResult result = null)
        {
            // A caller-supplied result keeps its own BeforeDelete hook. Otherwise Estimate is set
            // only for previews.
            deleted.Clear(); result = result ?? new RunResult { Estimate = !live };
            Retention.Apply(entry, Files(), live, Now.AddDays(-30), result, () => false);
            return result;
        }

        [Fact]
        public void FiltersAndMinimumLeaveOnlyTheOldestMatchToDelete()
        {
            // The include list matches fresh.BAK (the expected counts show matching ignores case),
            // older.bak, oldest.bak and hold1.bak, and the exclude drops hold1.bak. Older and
            // oldest are past the cutoff, but Minimum = 2 keeps the two newest matches, fresh and
            // older, so only oldest is eligible.
            var entry = new Entry { Include = "*.bak;*.zip", Exclude = "hold?.bak", Minimum = 2 };
            var preview = Apply(entry, false);
            Assert.Equal(1, preview.Eligible); Assert.Equal(17, preview.PreviewBytes); Assert.Empty(deleted);
            Assert.Contains("Filtered |", preview.Details.ToString());
            var run = Apply(entry, true);
            Assert.Equal(new[] { "oldest.bak" }, deleted); Assert.Equal(17, run.DeletedBytes);
            Assert.StartsWith("Deletion run. 1 deleted of 1 eligible.", run.Message);
        }

        [Fact]
        public void DeletionCapBlocksTheWholeBatch()
        {
            // The same three files match, and older and oldest are both expired. Two deletions
            // exceed MaxDelete = 1, so the whole batch is withheld with an alert rather than
            // trimmed to one, and the preview counts zero bytes.
            var entry = new Entry { Include = "*.bak", Exclude = "hold?.bak", MaxDelete = 1 };
            var run = Apply(entry, true);
            Assert.True(run.Alert); Assert.Empty(deleted); Assert.Contains("Deletion limit exceeded", run.Warning);
            Assert.Equal(0, Apply(entry, false).PreviewBytes);
        }

        [Fact]
        public void GfsTiersProtectTheirUnion()
        {
            // In both tier setups older.bak, 35 days old and past the cutoff, survives and only
            // oldest.bak is deleted. This shows that a file kept by any tier is protected.
            var entry = new Entry { Include = "*.bak", Exclude = "hold?.bak", Gfs = true, Daily = 0, Weekly = 0, Monthly = 2, Yearly = 0 };
            Apply(entry, true);
            Assert.Equal(new[] { "oldest.bak" }, deleted);
            entry.Monthly = 0; entry.Daily = 1; entry.Weekly = 2; entry.Yearly = 1;
            Apply(entry, true);
            Assert.Equal(new[] { "oldest.bak" }, deleted);
        }

        [Fact]
        public void StaleFutureAndEmptyAlertsBlockDeletion()
        {
            // Without an exclude the newest match is fresh.BAK at 2 days, which is older than
            // StaleDays = 1. Stale protection therefore blocks every deletion.
            var stale = Apply(new Entry { Include = "*.bak", StaleDays = 1 }, true);
            Assert.True(stale.Alert); Assert.Empty(deleted); Assert.Contains("Stale backup protection", stale.Warning);
            var future = new RunResult();
            // A file dated two days after Now raises the future-timestamp alert, and the 60-day
            // file is then not deleted either.
            Retention.Apply(new Entry { StaleDays = 5 }, new[] { new RetentionFile("future", Now.AddDays(2), 1, null), new RetentionFile("expired", Now.AddDays(-60), 1, () => deleted.Add("expired")) }, true, Now.AddDays(-30), future, () => false);
            Assert.True(future.Alert); Assert.Equal(0, future.Deleted); Assert.Contains("Future file timestamp", future.Warning);
            // The *.none pattern matches nothing, which with AlertEmpty raises an alert. Including
            // only oldest.bak makes the single match expired, so it is deleted and the alert
            // reports that all matches are gone.
            var empty = Apply(new Entry { Include = "*.none", AlertEmpty = true }, true);
            Assert.True(empty.Alert); Assert.Contains("No matching files", empty.Warning);
            var last = Apply(new Entry { Include = "oldest.bak", AlertEmpty = true }, true);
            Assert.True(last.Alert); Assert.Single(deleted); Assert.Contains("All matching files", last.Warning);
        }

        [Fact]
        public void StopMidRunKeepsPartialCounts()
        {
            var entry = new Entry { Include = "*.bak", Exclude = "hold?.bak" };
            // The hook throws once one delete has happened. The first file deleted is oldest.bak,
            // so expired files go oldest first.
            var result = new RunResult { BeforeDelete = () => { if (deleted.Count > 0) throw new InvalidOperationException("paused"); } };
            Assert.Throws<InvalidOperationException>(() => Apply(entry, true, result));
            Assert.Equal(1, result.Deleted); Assert.Equal(new[] { "oldest.bak" }, deleted);
            // The interrupted file is recorded in Details, while Deleted keeps the one delete that
            // completed.
            Assert.Contains("Delete failed or unconfirmed", result.Details.ToString());
        }

        [Fact]
        public void BadPatternsAndDuplicateNamesAreRejected()
        {
            // A pattern containing a path separator fails validation. Two files with the same name
            // make Apply throw before any delete.
            Assert.Throws<ArgumentException>(() => new Entry { Include = "sub/*.bak" }.ValidatePolicy());
            Assert.Throws<System.IO.IOException>(() => Retention.Apply(new Entry(), new[] { File("a", 40), File("a", 50) }, true, Now.AddDays(-30), new RunResult(), () => false));
            Assert.Empty(deleted);
        }
    }
}
