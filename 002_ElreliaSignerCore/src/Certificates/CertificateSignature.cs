/*
 * Wraps an already-parsed X509 certificate as the signing certificate, with no private key;
 * ProcessCert does nothing.
 */
using Org.BouncyCastle.X509;

namespace Elrelia.Signer.Core.Certificates
{
    public class CertificateSignature : Certificate
    {
        public CertificateSignature(X509Certificate cert)
        {
            SigningCertificate = cert;
        }
        public override void ProcessCert()
        {
        }
    }
}
