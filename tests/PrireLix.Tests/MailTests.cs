/*
 * Tests the mail settings' validation rules and a real SMTP send to a local netDumbster server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrireLix.Tests
{
    public class MailTests
    {
        /// <summary>
        /// Two recipients separated by a semicolon, with StartTls off because the local test server
        /// is used.
        /// </summary>
        static MailReportSettings Valid(int port = 25) { return new MailReportSettings { Host = "127.0.0.1", Port = port, StartTls = false, Sender = "retain@example.test", Recipients = "ops@example.test; admin@example.test" }; }

        [Fact]
        public void ValidationRefusesIncompleteSettings()
        {
            Valid().Validate(true);
            // With false, a blank host passes, but the next two lines show that port 0 and an
            // account without a password still fail.
            new MailReportSettings { Host = "" }.Validate(false);
            Assert.Throws<ArgumentException>(() => { var s = Valid(); s.Port = 0; s.Validate(false); });
            Assert.Throws<ArgumentException>(() => { var s = Valid(); s.Credential = new Login { Account = "user" }; s.Validate(false); });
            Assert.Throws<ArgumentException>(() => { var s = Valid(); s.Host = "bad host!"; s.Validate(true); });
            Assert.Throws<ArgumentException>(() => { var s = Valid(); s.Sender = "Retain <retain@example.test>"; s.Validate(true); });
            Assert.Throws<ArgumentException>(() => { var s = Valid(); s.Recipients = " ; "; s.Validate(true); });
            // A comma-separated list containing a malformed address raises a FormatException
            // rather than an ArgumentException.
            Assert.ThrowsAny<FormatException>(() => { var s = Valid(); s.Recipients = "ops@example.test, not-an-address"; s.Validate(true); });
        }

        [Fact]
        public void SendDeliversToEveryRecipient()
        {
            // Binds port 0 to get a free port from the OS, then releases it for the SMTP server to
            // take.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            using (var server = netDumbster.smtp.SimpleSmtpServer.Start(port))
            {
                MailReports.Send(Valid(port), "PrireLix test email", "Body text");
                Assert.Equal(1, server.ReceivedEmailCount);
                var mail = server.ReceivedEmail.Single();
                Assert.Equal("PrireLix test email", mail.Headers["Subject"]);
                // Both semicolon-separated recipients must arrive on the single message.
                Assert.Equal(2, mail.ToAddresses.Length);
            }
        }
    }
}
