/*
 * Round-trips a saved location through LaunchSupport.Export and Import between two stores. The
 * exported bytes must not contain the login override or the online key. The imported copy must
 * come back paused, flagged for review and not live, while keeping its 45 retention days and the
 * protected folders. Replaying the same stream must then fail with an IOException and leave the
 * single imported entry in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PrireLix.Tests
{
    public class PolicyTests : TempStore
    {
        [Fact]
        public void ExportOmitsCredentialsAndImportStartsPausedForReview()
        {
            var entry = Ftp("Configs"); entry.Live = true; entry.Override = new Login { Account = "secret-marker" }; entry.Days = 45;
            Db.Save(entry); Db.SetProtectedFolders("ftp://127.0.0.1/hold");
            var exported = Db.Read(); exported.OnlineKey = "secret-marker";
            using (var policy = new MemoryStream())
            {
                LaunchSupport.Export(exported, policy);
                Assert.DoesNotContain("secret-marker", Encoding.UTF8.GetString(policy.ToArray()));
                using (var target = new TempStore())
                {
                    // Export leaves the memory stream positioned after what it wrote, so the
                    // position is reset before Import reads it.
                    policy.Position = 0; LaunchSupport.Import(target.Db, policy);
                    var state = target.Db.Read(); var restored = state.Entries.Single();
                    Assert.True(restored.Paused && restored.ReviewRequired && !restored.Live && restored.Override == null);
                    Assert.Equal(45, restored.Days); Assert.Equal("ftp://127.0.0.1/hold", state.ProtectedFolders);
                    Assert.Throws<InvalidOperationException>(() => target.Db.Queue(restored, true));
                    Assert.Throws<InvalidOperationException>(() => target.Db.SetPaused(restored, false));
                    policy.Position = 0;
                    Assert.Throws<IOException>(() => LaunchSupport.Import(target.Db, policy));
                    Assert.Single(target.Db.Read().Entries);
                }
            }
        }
    }
}
