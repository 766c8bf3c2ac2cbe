/*
 * Certificate variant that also carries its private key as a BouncyCastle key parameter.
 */
namespace Elrelia.Signer.Core.Certificates
{
    public abstract class CertificateExportablePk : Certificate
    {
        public Org.BouncyCastle.Crypto.AsymmetricKeyParameter Pk { get; set; }
    }
}
