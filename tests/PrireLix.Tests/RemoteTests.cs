/*
 * Runs SFTP and FTP locations end to end against local servers, using a per-test folder that holds
 * an expired and a recent file directly inside and an expired file in a nested subfolder. Each
 * test builds its location with Location. It then either drives the location through Store and
 * Worker or calls LaunchSupport.Probe or RemoteFiles.Run directly. The expectations show that only
 * direct files are scanned, and that a file touched between scan and delete is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    /// <summary>
    /// SFTP and FTP locations against the sshd and vsftpd that stubs/setup.sh starts, through the
    /// WinSCP adapter stand-in.
    /// </summary>
    public class RemoteTests : TempStore, IDisposable
    {
        static readonly string User = Environment.GetEnvironmentVariable("PRIRELIX_REMOTE_USER") ?? "prirelix";
        /// <summary>
        /// A fresh GUID segment per instance keeps repeated or parallel runs from sharing remote
        /// files.
        /// </summary>
        readonly string folder = "/home/" + User + "/backups/" + Guid.NewGuid().ToString("N");
        readonly DateTime now = DateTime.UtcNow;

        public RemoteTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "nested"));
            // Ages are in days before now. 60 days is past the 30-day retention that Location sets
            // and 1 day is not, so old.bak is the one direct file eligible.
            foreach (var (name, age) in new[] { ("old.bak", 60), ("recent.bak", 1), ("nested/old.bak", 60) })
            {
                File.WriteAllText(Path.Combine(folder, name), name); File.SetLastWriteTimeUtc(Path.Combine(folder, name), now.AddDays(-age));
            }
            // The test process creates these files, so ownership is handed recursively to the
            // account the servers log in as.
            using (var chown = Process.Start("chown", "-R " + User + " " + folder)) chown.WaitForExit();
        }
        /// <summary>
        /// Because the class lists IDisposable again, disposal through the interface reaches this
        /// method. It removes both the store folder and the remote test folder.
        /// </summary>
        public new void Dispose() { base.Dispose(); Directory.Delete(folder, true); }

        Entry Location(string protocol, string hostKey = null)
        {
            // SFTP takes the host key from the argument or else from the environment, while FTP
            // gets an empty one. Both protocols log in with the override built from the
            // environment settings or their defaults.
            return new Entry { Name = protocol + " copies", Protocol = protocol, Folder = protocol.ToLowerInvariant() + "://127.0.0.1:" + (protocol == "SFTP" ? 2222 : 2121) + folder, Days = 30,
                HostKey = protocol == "SFTP" ? hostKey ?? Environment.GetEnvironmentVariable("PRIRELIX_SFTP_HOSTKEY") : "", Override = Login.From(User, Environment.GetEnvironmentVariable("PRIRELIX_REMOTE_PASSWORD") ?? "prirelix-remote", null) };
        }

        [Theory]
        [InlineData("SFTP")]
        [InlineData("FTP")]
        public void PreviewThenLiveRunDeletesOnlyExpiredDirectFiles(string protocol)
        {
            // The first tick handles the queued preview, where true means preview. It is expected
            // to report 1 eligible of 2 scanned direct files and to delete nothing.
            Db.Save(Location(protocol)); var worker = new Worker(Db, null);
            Db.Queue(Db.Read().Entries.Single(), true); worker.Tick(now, () => false);
            var preview = Db.Read().Entries.Single();
            Assert.StartsWith("Preview. 1 eligible.", preview.Message); Assert.Equal(2, preview.Scanned);
            Assert.True(File.Exists(Path.Combine(folder, "old.bak")));
            // Live is saved before queuing the deletion run, and the entry is re-read because Save
            // refuses an outdated copy.
            preview.Live = true; Db.Save(preview); Db.Queue(Db.Read().Entries.Single(), false); worker.Tick(now, () => false);
            Assert.StartsWith("Deletion run. 1 deleted", Db.Read().Entries.Single().Message);
            Assert.False(File.Exists(Path.Combine(folder, "old.bak")));
            Assert.True(File.Exists(Path.Combine(folder, "recent.bak")) && File.Exists(Path.Combine(folder, "nested", "old.bak")));
            Assert.Contains(Db.History(), h => h.Kind == "Run" && h.Deleted == 1 && h.Details.Contains("Deleted |") && h.Details.Contains("old.bak"));
        }

        [Fact]
        public void WrongHostKeyIsRefused()
        {
            // A well-formed but non-matching key. The message is checked on the innermost
            // exception because Probe may wrap it.
            var entry = Location("SFTP", "ssh-ed25519 255 AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
            var error = Assert.ThrowsAny<Exception>(() => LaunchSupport.Probe(entry, new Login()));
            Assert.Contains("Host key does not match", error.GetBaseException().Message);
        }

        [Fact]
        public void FileChangedAfterTheScanIsKept()
        {
            var old = Path.Combine(folder, "old.bak"); var touched = false;
            // BeforeDelete fires just before a deletion. The first call moves old.bak from 60 to
            // 50 days back, which is still past the 30-day cutoff, so only the change since the
            // scan can stop the delete.
            var result = new RunResult { BeforeDelete = () => { if (!touched) File.SetLastWriteTimeUtc(old, now.AddDays(-50)); touched = true; } };
            var error = Assert.Throws<IOException>(() => RemoteFiles.Run(Location("SFTP"), Location("SFTP").Override, true, now.AddDays(-30), result, () => false));
            Assert.Equal("A remote file changed since the scan. Run another preview.", error.Message);
            Assert.True(File.Exists(old)); Assert.Equal(0, result.Deleted);
        }
    }
}
