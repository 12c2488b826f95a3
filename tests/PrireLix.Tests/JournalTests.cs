/*
 * Drives crash recovery through the journal files written by RunJournal, checking the three
 * recovery outcomes. A deletion whose intent was confirmed is counted. An intent left open, or a
 * torn last record, pauses and fails the location. A run already committed to history is not
 * recorded again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    public class JournalTests : TempStore
    {
        readonly Entry entry = Ftp("Recovery");
        /// <summary>
        /// Both files are 60 days old and differ in size (17 and 23), so the recovered byte count
        /// shows which deletion was counted.
        /// </summary>
        readonly RetentionFile confirmed = new RetentionFile("confirmed.bak", DateTime.UtcNow.AddDays(-60), 17, () => { });
        readonly RetentionFile uncertain = new RetentionFile("uncertain.bak", DateTime.UtcNow.AddDays(-60), 23, () => { });
        /// <summary>
        /// The entry must be stored first, because recovery updates it by its Id.
        /// </summary>
        public JournalTests() { Db.Save(entry); }
        HistoryItem Header() { return new HistoryItem { Kind = "Run", Name = entry.Name, EntryId = entry.Id, Time = DateTime.UtcNow.Ticks, Action = "Test deletion" }; }

        [Fact]
        public void RecoveryCountsConfirmedDeletionsAndPausesOnTornOrUncertainRecords()
        {
            Db.Change(s => s.Entries.Single().Running = true);
            // The first intent is confirmed and the second is left open, as if the process stopped
            // mid-delete.
            var journal = RunJournal.Start(Db, Header()); journal.Intent(confirmed); journal.Confirm(); journal.Intent(uncertain);
            // Appended with no newline, so the journal ends in a partial record.
            File.AppendAllText(Directory.GetFiles(Db.JournalDir, "*.wal").Single(), "D 123");
            // A second Store over the same Root recovers, as a restarted process would.
            new Worker(new Store(Root), null).Recover();
            var recovered = Db.Read().Entries.Single(); var history = Db.History().Single(h => h.Kind == "Run");
            Assert.True(recovered.Paused && recovered.Failed && !recovered.Running);
            // Only the confirmed file counts: 1 file and 17 bytes, while the 23 bytes of the
            // unconfirmed file are left out.
            Assert.Equal(1, recovered.Deleted); Assert.Equal(17, recovered.DeletedBytes);
            Assert.Contains("UNCONFIRMED", history.Details); Assert.Contains("uncertain.bak", history.Details); Assert.Contains("Incomplete final journal record", history.Details);
            // A repeated recovery must find no journal left and add no second Run event.
            new Worker(Db, null).Recover();
            Assert.Single(Db.History(), h => h.Kind == "Run");
            Assert.Empty(Directory.GetFiles(Db.JournalDir, "*.wal"));
        }

        [Fact]
        public void CommittedRunIsNotRecordedTwice()
        {
            Db.Change(s => s.Entries.Single().Running = true);
            var journal = RunJournal.Start(Db, Header()); journal.Intent(confirmed); journal.Confirm();
            var committed = Header(); committed.Status = "Success"; committed.Message = "Committed before crash";
            // The run's history event is committed under the journal's Id before recovery, so
            // recovery must recognise it.
            Db.CommitEvent(journal.Id, committed);
            new Worker(Db, null).Recover();
            Assert.Single(Db.History(), h => h.Kind == "Run");
            Assert.Equal("Committed before crash", Db.Read().Entries.Single().Message);
            Assert.False(Db.Read().Entries.Single().Paused);
        }

        [Fact]
        public void OpenIntentBlocksTheNextDeletion()
        {
            var journal = RunJournal.Start(Db, Header()); journal.Intent(confirmed);
            var deleted = false;
            // The file is older than the 30-day cutoff and the run is live, so only the open
            // intent can stop it from being deleted.
            Assert.Throws<IOException>(() => Retention.Apply(new Entry(), new[] { new RetentionFile("next", confirmed.Stamp, 1, () => deleted = true) }, true, DateTime.UtcNow.AddDays(-30), new RunResult { Journal = journal }, () => false));
            Assert.False(deleted);
            // A record of an unknown kind is rejected on read, unlike a torn final record.
            File.AppendAllText(Directory.GetFiles(Db.JournalDir, "*.wal").Single(), "X garbage\n");
            Assert.Throws<InvalidDataException>(() => RunJournal.Read(Directory.GetFiles(Db.JournalDir, "*.wal").Single()));
        }
    }
}
