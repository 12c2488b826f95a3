/*
 * Checks online licensing and the version request against a local vendor service that declines
 * activation. A well-formed key gets a null answer, and a malformed key is refused with a message.
 * A declined Refresh clears the token and returns to Free without moving the free destination.
 * LaunchSupport.Request returns the configured latest version for a known path and throws for an
 * unknown one.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    /// <summary>
    /// The licence and version services through the vendor stand-in that stubs/setup.sh serves.
    /// </summary>
    public class VendorTests : TempStore
    {
        /// <summary>
        /// Shaped to pass key validation, unlike the short key used below.
        /// </summary>
        const string WellFormed = "NR-abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";

        [Fact]
        public void ActivationIsRefusedAndMalformedKeysNeverLeave()
        {
            Assert.Null(OnlineLicensing.Request(WellFormed, true));
            Assert.Equal("Enter a valid Dradetec licence key.", Assert.Throws<InvalidOperationException>(() => OnlineLicensing.Request("NR-short", true)).Message);
            Assert.False(Licence.Current(Db.Read()).Pro);
        }

        [Fact]
        public void DeclinedRefreshReturnsToFreeAndKeepsTheFreeDestination()
        {
            Db.Save(Ftp("Configs"));
            // A stored token and protected key make the state look licensed before Refresh asks
            // the service.
            Db.Change(s => { s.Token = "stored-token"; s.OnlineKey = OnlineLicensing.Protect(WellFormed); });
            var before = Db.Read();
            OnlineLicensing.Refresh(Db, DateTime.UtcNow, true);
            var after = Db.Read();
            Assert.Equal("", after.Token); Assert.False(Licence.Current(after).Pro);
            Assert.Equal("The server declined this licence. Free limits apply.", after.ValidationStatus);
            // The free destination from before is kept, so the existing location stays allowed.
            Assert.Equal(before.FreeFolder, after.FreeFolder);
            Assert.True(Licence.Current(after).Allows(after, after.Entries.Single()));
            Assert.Contains(Db.History(), h => h.Action == "Licence changed" && h.Message == "Returned to Free.");
        }

        [Fact]
        public void VersionServiceAnswersItsSetting()
        {
            var file = Environment.GetEnvironmentVariable("PRIRELIX_LATEST_FILE") ?? throw new InvalidOperationException("Run the tests through stubs/setup.sh.");
            Assert.Equal(File.ReadAllText(file).Trim(), LaunchSupport.Request("/v1/version", null));
            Assert.Throws<System.Net.WebException>(() => LaunchSupport.Request("/v1/unknown", null));
        }
    }
}
