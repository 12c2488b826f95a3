/*
 * Checks that an empty token gives the free tier, and that malformed, unsigned or altered tokens
 * give the invalid-licence message.
 */
using System;
using System.Text;
using Xunit;

namespace PrireLix.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void EmptyTamperedOrUnsignedTokensAreNeverProfessional()
        {
            var now = DateTime.UtcNow;
            Assert.False(Licence.Check("", now).Pro);
            Assert.Equal("Free includes one backup location indefinitely.", Licence.Check("", now).Info);
            var payload = Convert.ToBase64String(Encoding.ASCII.GetBytes("retain-pro-v1|" + new string('A', 64) + "|" + now.AddYears(1).Ticks + "|" + now.AddDays(10).Ticks));
            // The cases are plain text, a well-formed payload with no signature, the same payload
            // with a dummy signature, and a payload with its first character changed.
            foreach (var token in new[] { "not a token", payload, payload + "." + Convert.ToBase64String(new byte[512]), "A" + payload.Substring(1) + ".AAAA" })
            {
                var licence = Licence.Check(token, now);
                Assert.False(licence.Pro);
                Assert.Equal("Invalid licence or different machine. Import a valid file.", licence.Info);
            }
        }
    }
}
