/*
 * Wraps PKCS#11 token signing for binary files and for PDFs. The file variant asks the token for a
 * finished signature of its data and keeps it until CloseSignature. The PDF variant hands iText a
 * Pkcs11RsaSignature built from the token's library path, serial, label, PIN and key attributes.
 * Close and CloseSignature release what the token calls opened.
 */
using iTextSharp.text.pdf.security;
using Elrelia.Signer.Core.Certificates;
using Net.Pkcs11Interop.PDF;

namespace Elrelia.Signer.Core.Signatures
{
    /// <summary>
    /// Clase para firmado empleando Pkcs11.
    /// </summary>
    public class Pkcs11Signature
    {
        /// <summary>
        /// Expects a Pkcs11RsaSignature; any other IExternalSignature makes the cast throw.
        /// </summary>
        public static void Close(IExternalSignature signature)
        {
            ((Pkcs11RsaSignature)signature).Dispose();
        }
    }

    /// <summary>
    /// Firma del binario en formato P7 empleando la libreria PKCS11
    /// </summary>
    public class FilePkcs11Signature : Pkcs11Signature, ISignature<byte[]>
    {
        private byte[] data;
        private CertificateToken signingCertificate;
        private byte[] signature;

        /// <summary>
        /// Constructor de la firma binaria por PKCS#11
        /// </summary>
        /// <param name="data">Binario a Firmar</param>
        /// <param name="signingCertificate">Token sobre el cuál opera la firma</param>
        public FilePkcs11Signature(byte[] data, CertificateToken signingCertificate)
        {
            this.data = data;
            this.signingCertificate = signingCertificate;
        }
        /// <summary>
        /// Consigue la firma del archivo.
        /// </summary>
        /// <returns></returns>
        public byte[] GetSignature()
        {
            // The signature is computed once per instance, and later calls return the cached
            // bytes. After CloseSignature clears them, the next call initializes the token and
            // asks it to sign again.
            if (this.signature == null)
            {
                this.signingCertificate.InitToken();
                this.signature = signingCertificate.GetSignature(data);
            }
            return signature;
        }

        /// <summary>
        /// Cierra la firma.
        /// </summary>
        public void CloseSignature()
        {
            this.signature = null;
        }
    }

    public class PdfPkcs11Signature : Pkcs11Signature, ISignature<IExternalSignature>
    {
        public string libraryPath { get; set; }
        public string tokenSerial { get; set; }
        public string tokenLabel { get; set; }
        public string pin { get; set; }
        public string ckaLabel { get; set; }
        public string ckaId { get; set; }

        /// <summary>
        /// This is static, so it is shared by every PdfPkcs11Signature. The first instance to call
        /// GetSignature creates it with its own token attributes, and later instances reuse that
        /// object, whatever their attributes, until CloseSignature disposes it.
        /// </summary>
        private static Pkcs11RsaSignature signature { get; set; }

        public PdfPkcs11Signature(CertificateToken signingCertificate)
        {
            // Token attributes are copied at construction, so later changes to the certificate's
            // attributes do not reach this instance.
            this.libraryPath = signingCertificate.tokenAttributes.LibraryPath;
            this.tokenSerial = signingCertificate.tokenAttributes.TokenSerial;
            this.tokenLabel = signingCertificate.tokenAttributes.TokenLabel;
            this.pin = signingCertificate.tokenAttributes.Pin;
            this.ckaLabel = signingCertificate.tokenAttributes.CkaLabel;
            this.ckaId = signingCertificate.tokenAttributes.CkaId;
        }

        public IExternalSignature GetSignature()
        {
            if (signature == null)
            {
                var hashType = Net.Pkcs11Interop.PDF.HashAlgorithm.SHA256;
                signature = new Pkcs11RsaSignature(libraryPath, this.tokenSerial, this.tokenLabel, this.pin, this.ckaLabel, this.ckaId, hashType);
            }
            return signature;
        }

        /// <summary>
        /// Cierra la firma.
        /// </summary>
        public void CloseSignature()
        {
            // Disposing before nulling releases the Pkcs11RsaSignature, and the next GetSignature
            // then builds a fresh one.
            signature?.Dispose();
            signature = null;
        }
    }
}
