// Adapter, not a served library: iText 5's PrivateKeySignature, which iTextSharp.LGPLv2.Core lacks.
// An IExternalSignature of the port that signs with a BouncyCastle private key.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// Signs a message with a BouncyCastle private key, using a signer named from the normalised
    /// hash and the key type (RSA, DSA or ECDSA).
    /// </summary>
    public class PrivateKeySignature : IExternalSignature
    {
        readonly ICipherParameters pk;
        readonly string hashAlgorithm;
        readonly string encryptionAlgorithm;

        public PrivateKeySignature(ICipherParameters pk, string hashAlgorithm)
        {
            this.pk = pk;
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            if (pk is RsaKeyParameters)
                encryptionAlgorithm = "RSA";
            else if (pk is DsaKeyParameters)
                encryptionAlgorithm = "DSA";
            else if (pk is ECKeyParameters)
                encryptionAlgorithm = "ECDSA";
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "with" + encryptionAlgorithm);
            signer.Init(true, pk);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }
}
