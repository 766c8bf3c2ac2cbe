/*
 * Supplies iText with the external signature for PDF signing from an exportable certificate, using
 * SHA-256 in both cases.
 */
using iTextSharp.text.pdf.security;
using Elrelia.Signer.Core.Certificates;
using Net.Pkcs11Interop.PDF;

namespace Elrelia.Signer.Core.Signatures
{
    /// <summary>
    /// Firma con PK encriptado.
    /// </summary>
    public class PdfPkSignature : ISignature<IExternalSignature>
    {
        CertificateExportablePk cert;
        public PdfPkSignature(CertificateExportablePk cert)
        {
            this.cert = cert;
        }

        public IExternalSignature GetSignature()
        {
            IExternalSignature sign = null;
            // When the certificate carries a BouncyCastle private key, that key signs directly;
            // otherwise signing goes through the .NET X509 certificate and its key.
            if (cert.Pk != null)
                sign = new PrivateKeySignature(cert.Pk, DigestAlgorithms.Sha256);
            else
                sign = new X509Certificate2Signature(cert.x509Certificate, DigestAlgorithms.Sha256);

            return sign;
        }

        public void Close(IExternalSignature signature)
        {
            (signature as System.IDisposable)?.Dispose();
        }
    }
}
