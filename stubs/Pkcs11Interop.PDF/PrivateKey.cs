// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// A private key object of a token: CKA_ID (as hex) and CKA_LABEL, plus the RSA public part
    /// when the token lets it be read.
    /// </summary>
    public class PrivateKey
    {
        internal PrivateKey(string id, string label, byte[] modulus, byte[] publicExponent)
        {
            Id = id;
            Label = label;
            Modulus = modulus;
            PublicExponent = publicExponent;
        }

        public string Id { get; private set; }

        public string Label { get; private set; }

        internal byte[] Modulus { get; private set; }

        internal byte[] PublicExponent { get; private set; }
    }
}
