/*
 * Dotted OID strings for the RSA key algorithm, the CMS content types and signed attributes,
 * usable wherever BouncyCastle or .NET takes an OID.
 */
namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// PKCS#1, PKCS#7 and PKCS#9 object identifiers.
    /// </summary>
    public static class OidHelper
    {
        public const string PKCS1RsaEncryption = "1.2.840.113549.1.1.1";

        public const string PKCS7IdData = "1.2.840.113549.1.7.1";

        public const string PKCS7IdSignedData = "1.2.840.113549.1.7.2";

        /// <summary>
        /// These three identify attributes carried in a signer's signed attributes.
        /// </summary>
        public const string PKCS9AtContentType = "1.2.840.113549.1.9.3";

        public const string PKCS9AtMessageDigest = "1.2.840.113549.1.9.4";

        public const string PKCS9AtSigningTime = "1.2.840.113549.1.9.5";
    }
}
