/*
 * Decides whether a saved licence token grants Professional features on this machine, and
 * otherwise pins the free tier to one backup destination. Check verifies a signed token against an
 * embedded RSA public key, trying a second key when OnlineIssuer.TrustDevelopment is set, and
 * CheckWithKey parses the payload into a Licence. BindFree and RestoreFreeBinding record the free
 * destination in Settings, and Allows later compares entries against it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PrireLix {
    internal sealed class Licence {
        internal const string Limit = "Free is locked to one backup destination. Changing destinations requires Professional.";
        /// <summary>
        /// Pro, SubscriptionEnd and OfflineEnd keep their defaults of false, 0 and 0 unless a token
        /// verifies. The tick fields hold UTC ticks.
        /// </summary>
        internal bool Pro; internal long SubscriptionEnd, OfflineEnd; internal string Info = "Free includes one backup location indefinitely.";
        /// <summary>
        /// The identity is the uppercase hex SHA-256 of the registry MachineGuid, 64 characters
        /// long, and must equal the token's second field. A missing value throws, and CheckWithKey
        /// catches that.
        /// </summary>
        internal static string Machine { get { string id = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string; if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Windows machine identity unavailable."); using (SHA256 she = SHA256.Create()) return BitConverter.ToString(she.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", ""); } }
        internal static Licence CheckOnline(string token, DateTime now) { return CheckWithKey(token, now, "<RSAKeyValue><Modulus>5Mrd+gjI0yqPAyFWJsJOETxFrzqg6ReoCVCaRaaNolxgUZ4Pwwkm+slinkIOkijIxQZce3HzEmSXNQ9+iDj1PU5xcOjGuynL0xw4Sc3U5qppxDVEd1Bi6F8+prkSEhj/Fu5PNSjf082bnNflbChS3iaya9g0YAwfeSqCncon8D4wIEUOH/hoeYgiIogu/hcgmbKtcJOpyJ5mVZh4/0HDdmh48djpMI1bYmdnv+5fcN90lLPeM4k8lhhPo61SeuUwxRNoNUMayQF8HL/VEHpnwb40FaYhpDwteBpWS2WwOCt2r/1uZ7oD6WmpE96h828JDV9pJOU8E2QHDo4yO57ywFD3taw4OtoG/fUyZquVEyZoFMOoA5BYYGS8xz3aw5bSB7JT/FE0z7ASZi3HNxSXk74FVD20eCpImyNiaGs7vl1Iv1lCOXO/llBKkwu5wpn9Tke19i3Zx5P2FCJDxa2EM1bRBRc9tzw8NF6T8BWOSTRp0Rbz7YX1AGpKiTufuJkR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); }
        internal static Licence Check(string token, DateTime now) {
            // When online licensing is available, its result is used unless it has no subscription
            // and TrustDevelopment is set; in that case the second key is tried.
            if (OnlineLicensing.Available) { Licence result = CheckOnline(token, now); if (result.SubscriptionEnd!=0 || !OnlineIssuer.TrustDevelopment) return result; }
            if (!OnlineIssuer.TrustDevelopment) return new Licence();
            return CheckWithKey(token, now, "<RSAKeyValue><Modulus>v9WBTUu1gzjkKV0mkfsPPsBbOIwvlD8aL9QPqbE2O8WtistdEHsYzRkPD5qxpBxdIS2o5uqrL8u9kk/Syxz5C1kan4jfV3TB0jks0wfyMFl0ah0aRpCWa+tmXsWI4qVUmxcRFDRyb+vWJNemAUrzpWgwTjJaM3YWR39VuX+abFm9EhRWaHv9VSMnOuFNthcjNxWaLqa3Cc8GaTf9dMlfwwIE/VpLVSqwnlzd7nXV5twvwYOlG9CiPxT98RhFh+vuVuaAb/PUCzdGfGRp81ej/03i9ADHX8B9KjVAjOUSZX/x23tMnQi+s//Q9cDwACE/Ix5LnnF3L4nt9wDlx1mL+QPpRB4W1kOofu/KS+ZQqfNT6Zk1yJ4i3E3xqzgbmTTeJMTz+zsNSGfSs9oeabuxb6ryLziOxjTsxkbpanBaiBjeE5sNe1BHbXJskdV8Q7Q1Wl38cjjToUHFbg+1j4ffzkLEt3JluDtzbwsPFd0bbJh3czLQ/cj9H73y6RcdSG91</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        }
        private static Licence CheckWithKey(string token, DateTime now, string publicKey) {
            // Info switches to the invalid message only after the empty checks, so a blank token
            // keeps the free description.
            Licence L = new Licence(); if (string.IsNullOrEmpty(publicKey) || string.IsNullOrWhiteSpace(token)) return L; L.Info = "Invalid licence or different machine. Import a valid file.";
            // The token is a base64 payload, a dot, then a base64 signature over that payload. The
            // payload has four pipe-separated fields: tag, machine id, subscription end ticks and
            // offline expiry ticks. OfflineEnd is the earlier of the two ends; for example, a
            // subscription end of 200 and an expiry of 150 give 150, so Pro holds only before tick
            // 150. A lapsed subscription is reported ahead of a lapsed offline expiry.
            try { if (token.Length > 8192) return L; string[] p = token.Trim().Split('.'); if (p.Length != 2) return L; byte[] data = Convert.FromBase64String(p[0]); using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24){Flags=CspProviderFlags.CreateEphemeralKey})) { rsa.FromXmlString(publicKey); if (!rsa.VerifyData(data,"SHA256",Convert.FromBase64String(p[1]))) return L; } string[] d = Encoding.ASCII.GetString(data).Split('|'); if (d.Length != 4 || d[0] != "retain-pro-v1" || d[1] != Machine) return L; DateTime subscription = new DateTime(long.Parse(d[2]), DateTimeKind.Utc), expiry = new DateTime(long.Parse(d[3]), DateTimeKind.Utc); L.SubscriptionEnd=subscription.Ticks; L.OfflineEnd=Math.Min(expiry.Ticks,subscription.Ticks); L.Pro=now.Ticks<L.OfflineEnd; L.Info=now>=subscription?"Subscription expired." : now>=expiry?"Offline access expired. Validate or renew the licence.":""; }
            catch (FormatException) {} catch (CryptographicException) {} catch (OverflowException) {} catch (ArgumentException) {} catch (InvalidOperationException) {}
            return L;
        }
        /// <summary>
        /// Checks the saved token against the current UTC time.
        /// </summary>
        internal static Licence Current(Settings s) { return Check(s.Token, DateTime.UtcNow); }
        /// <summary>
        /// The folder is compared ordinally, so folders that differ only in case count as different
        /// destinations.
        /// </summary>
        internal static bool SameDestination(Entry entry, string protocol, string folder) { return entry.Protocol==protocol && string.Equals(entry.Folder,folder,StringComparison.Ordinal); }
        /// <summary>
        /// The first binding wins. Once FreeFolder is set, any entry with a different protocol or
        /// folder throws Limit. A new binding clears FreeId.
        /// </summary>
        internal static void BindFree(Settings s, Entry entry) { if(!string.IsNullOrEmpty(s.FreeFolder)){if(!SameDestination(entry,s.FreeProtocol,s.FreeFolder))throw new InvalidOperationException(Limit);return;} s.FreeFolder=entry.Folder;s.FreeProtocol=entry.Protocol;s.FreeId=""; }
        /// <summary>
        /// Acts only while no free folder is bound. It prefers the entry whose Id matches FreeId;
        /// otherwise it binds the sole entry, and only when the licence is not Pro.
        /// </summary>
        internal static void RestoreFreeBinding(Settings s) { if(!string.IsNullOrEmpty(s.FreeFolder))return; Entry e=string.IsNullOrEmpty(s.FreeId)?null:s.Entries.Find(x=>x.Id==s.FreeId);if(e==null&&s.Entries.Count==1&&!Current(s).Pro)e=s.Entries[0];if(e!=null)BindFree(s,e); }
        /// <summary>
        /// Without Pro, only the first entry matching the bound destination passes, compared by
        /// reference, so a duplicate of that destination is refused.
        /// </summary>
        internal bool Allows(Settings s, Entry e) { return Pro || s.Entries.Find(x => SameDestination(x, s.FreeProtocol, s.FreeFolder)) == e; }
    }
}
