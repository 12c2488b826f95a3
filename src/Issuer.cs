/*
 * Holds one RSA public key, as a .NET XML RSAKeyValue string with a modulus and an exponent,
 * inside a static class that has no other members.
 */
namespace PrireLix
{
    static class Issuer
    {
        /// <summary>
        /// A compile-time constant, so its text is copied into every assembly that references it
        /// rather than read from this one at run time.
        /// </summary>
        internal const string Public = "<RSAKeyValue><Modulus>v9WBTUu1gzjkKV0mkfsPPsBbOIwvlD8aL9QPqbE2O8WtistdEHsYzRkPD5qxpBxdIS2o5uqrL8u9kk/Syxz5C1kan4jfV3TB0jks0wfyMFl0ah0aRpCWa+tmXsWI4qVUmxcRFDRyb+vWJNemAUrzpWgwTjJaM3YWR39VuX+abFm9EhRWaHv9VSMnOuFNthcjNxWaLqa3Cc8GaTf9dMlfwwIE/VpLVSqwnlzd7nXV5twvwYOlG9CiPxT98RhFh+vuVuaAb/PUCzdGfGRp81ej/03i9ADHX8B9KjVAjOUSZX/x23tMnQi+s//Q9cDwACE/Ix5LnnF3L4nt9wDlx1mL+QPpRB4W1kOofu/KS+ZQqfNT6Zk1yJ4i3E3xqzgbmTTeJMTz+zsNSGfSs9oeabuxb6ryLziOxjTsxkbpanBaiBjeE5sNe1BHbXJskdV8Q7Q1Wl38cjjToUHFbg+1j4ffzkLEt3JluDtzbwsPFd0bbJh3czLQ/cj9H73y6RcdSG91</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
