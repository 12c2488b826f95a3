/*
 * Groups the settings for online licensing: a second RSA public key in XML RSAKeyValue form, a
 * service address, and a flag that is fixed off for the process.
 */
namespace PrireLix
{
    internal static class OnlineIssuer
    {
        /// <summary>
        /// A separate key from the one in Issuer, so changing one has no effect on code that reads
        /// the other.
        /// </summary>
        internal const string Public = "<RSAKeyValue><Modulus>5Mrd+gjI0yqPAyFWJsJOETxFrzqg6ReoCVCaRaaNolxgUZ4Pwwkm+slinkIOkijIxQZce3HzEmSXNQ9+iDj1PU5xcOjGuynL0xw4Sc3U5qppxDVEd1Bi6F8+prkSEhj/Fu5PNSjf082bnNflbChS3iaya9g0YAwfeSqCncon8D4wIEUOH/hoeYgiIogu/hcgmbKtcJOpyJ5mVZh4/0HDdmh48djpMI1bYmdnv+5fcN90lLPeM4k8lhhPo61SeuUwxRNoNUMayQF8HL/VEHpnwb40FaYhpDwteBpWS2WwOCt2r/1uZ7oD6WmpE96h828JDV9pJOU8E2QHDo4yO57ywFD3taw4OtoG/fUyZquVEyZoFMOoA5BYYGS8xz3aw5bSB7JT/FE0z7ASZi3HNxSXk74FVD20eCpImyNiaGs7vl1Iv1lCOXO/llBKkwu5wpn9Tke19i3Zx5P2FCJDxa2EM1bRBRc9tzw8NF6T8BWOSTRp0Rbz7YX1AGpKiTufuJkR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const string Endpoint = "https://licensing.vendor.example";
        /// <summary>
        /// Static readonly rather than const, so references read the field at run time instead of
        /// having false copied into them.
        /// </summary>
        internal static readonly bool TrustDevelopment = false;
    }
}
