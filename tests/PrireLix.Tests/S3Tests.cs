/*
 * Runs S3 locations end to end against a local HTTPS endpoint whose bucket is a plain folder, so
 * listing and deletion can be checked on disk. Each test gets its own prefix folder holding
 * expired, recent and younger objects, a nested object and an expired object under a sibling
 * prefix. Location points an entry at that prefix. The tests then drive the entry through Store
 * and Worker or call S3Files.Run directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    /// <summary>
    /// S3 locations against the folder-backed S3 stand-in that stubs/setup.sh serves over HTTPS.
    /// </summary>
    public class S3Tests : TempStore, IDisposable
    {
        /// <summary>
        /// A missing setting fails the test with the variable's name rather than a null reference
        /// later.
        /// </summary>
        static string Setting(string name) { return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException("Run the tests through stubs/setup.sh: " + name + " is not set."); }
        readonly string prefix = "s3 " + Guid.NewGuid().ToString("N"), folder;
        readonly DateTime now = DateTime.UtcNow;
        /// <summary>
        /// The expired key contains a space and a non-ASCII letter, so request signing and key
        /// encoding are exercised.
        /// </summary>
        const string Expired = "old copy é.bak";

        public S3Tests()
        {
            folder = Path.Combine(Setting("PRIRELIX_S3_ROOT"), "backups", prefix);
            // The folder named after the prefix plus "-other" shares its leading characters, so it
            // checks that listing stays inside the trailing-slash prefix. The nested object checks
            // that only direct objects count.
            foreach (var (name, age) in new[] { (Expired, 60), ("recent.bak", 1), ("older.bak", 20), ("nested/old.bak", 60), ("../" + prefix + "-other/old.bak", 60) })
            {
                var path = Path.Combine(folder, name); Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name); File.SetLastWriteTimeUtc(path, now.AddDays(-age));
            }
        }
        /// <summary>
        /// Removes the store, the prefix folder and the sibling folder created beside it.
        /// </summary>
        public new void Dispose() { base.Dispose(); Directory.Delete(folder, true); Directory.Delete(folder + "-other", true); }

        Entry Location(string secret = null)
        {
            // The trailing slash makes the prefix a folder. A secret argument replaces the
            // configured one.
            return new Entry { Name = "S3 copies", Protocol = "S3", Folder = Setting("PRIRELIX_S3_URL") + "/backups/" + prefix + "/", Region = "us-east-1", Days = 30,
                Override = Login.From(Setting("PRIRELIX_S3_ACCESS"), secret ?? Setting("PRIRELIX_S3_SECRET"), null) };
        }

        [Fact]
        public void PreviewThenLiveRunDeletesOnlyExpiredDirectObjects()
        {
            Db.Save(Location()); var worker = new Worker(Db, null);
            // The preview scans 3 direct objects, aged 60, 1 and 20 days. Only the 60-day one is
            // past the 30-day retention.
            Db.Queue(Db.Read().Entries.Single(), true); worker.Tick(now, () => false);
            var preview = Db.Read().Entries.Single();
            Assert.StartsWith("Preview. 1 eligible.", preview.Message); Assert.Equal(3, preview.Scanned);
            preview.Live = true; Db.Save(preview); Db.Queue(Db.Read().Entries.Single(), false); worker.Tick(now, () => false);
            Assert.StartsWith("Deletion run. 1 deleted", Db.Read().Entries.Single().Message);
            Assert.False(File.Exists(Path.Combine(folder, Expired)));
            // The nested object and the sibling prefix's object are both 60 days old, yet both
            // must survive the live run.
            Assert.True(File.Exists(Path.Combine(folder, "recent.bak")) && File.Exists(Path.Combine(folder, "nested", "old.bak")) && File.Exists(Path.Combine(folder + "-other", "old.bak")));
            Assert.Contains(Db.History(), h => h.Kind == "Run" && h.Deleted == 1 && h.Details.Contains("Deleted |") && h.Details.Contains(Expired));
        }

        [Fact]
        public void WrongSecretFailsWithTheLocationsError()
        {
            // With a wrong secret the worker is expected to mark the entry failed and keep the
            // endpoint's HTTP status in the message.
            Db.Save(Location("wrong-secret")); Db.Queue(Db.Read().Entries.Single(), true);
            new Worker(Db, null).Tick(now, () => false);
            var entry = Db.Read().Entries.Single();
            Assert.True(entry.Failed); Assert.StartsWith("Error: S3 GET returned HTTP 403.", entry.Message);
        }

        [Fact]
        public void ObjectRewrittenAfterTheListingIsKept()
        {
            var expired = Path.Combine(folder, Expired); var rewritten = false;
            // Before the first delete the expired object's content is replaced and its time reset
            // to 60 days ago, so an age check alone would still allow deletion. The expected HTTP
            // 412 shows the object is checked against what the listing saw.
            var result = new RunResult { BeforeDelete = () => { if (!rewritten) { File.WriteAllText(expired, "rewritten"); File.SetLastWriteTimeUtc(expired, now.AddDays(-60)); } rewritten = true; } };
            var error = Assert.Throws<IOException>(() => S3Files.Run(Location(), Location().Override, true, now.AddDays(-30), result, () => false));
            Assert.Equal("S3 HEAD returned HTTP 412. Object changed. Preview again.", error.Message);
            Assert.Equal("rewritten", File.ReadAllText(expired)); Assert.Equal(0, result.Deleted);
        }
    }
}
