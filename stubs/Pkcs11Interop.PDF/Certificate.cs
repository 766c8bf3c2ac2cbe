// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// An X.509 certificate object of a token: CKA_ID (as hex), CKA_LABEL and CKA_VALUE (DER).
    /// </summary>
    public class Certificate
    {
        internal Certificate(string id, string label, byte[] data)
        {
            Id = id;
            Label = label;
            Data = data;
        }

        public string Id { get; private set; }

        public string Label { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>
        /// True when the private key belongs to this certificate: the RSA public parts are compared
        /// when the key exposes them, else the CKA_IDs. Null when neither can be told.
        /// </summary>
        public bool? Matches(PrivateKey privateKey)
        {
            var publicKey = new X509CertificateParser().ReadCertificate(Data).GetPublicKey() as RsaKeyParameters;
            if (publicKey != null && privateKey.Modulus != null && privateKey.PublicExponent != null)
                return publicKey.Modulus.Equals(new BigInteger(1, privateKey.Modulus))
                    && publicKey.Exponent.Equals(new BigInteger(1, privateKey.PublicExponent));

            if (string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(privateKey.Id))
                return null;

            return Id == privateKey.Id;
        }
    }
}
