using iTextSharp.text.pdf.security;
using Elrelia.Signer.Core.Certificates;

namespace Elrelia.Signer.Core.Signatures
{
    /// <summary>
    /// Clase que genera Firmas por demanda dependiendo del formato del documento y del Certificado suministrado.
    /// </summary>
    public class SignatureFactory
    {
        static ISignature<IExternalSignature> _pdfSignature;
        static ISignature<byte[]> _fileSignature;
        
        /// <summary>
        /// Genera una firma de PDF con el cert dado.
        /// </summary>
        /// <param name="cert">El certificado a ser utilizado para la firma, puede ser exportable o token.</param>
        /// <returns>La firma del PDF.</returns>
        public static ISignature<IExternalSignature> GetPdfSignature(Certificate cert)
        {
            // The first PDF signer is cached and returned for every later certificate until
            // CloseSigners runs.
            if (_pdfSignature != null)
                return _pdfSignature;

            // The type match is exact: only CertificateToken itself takes the token path. Any
            // other certificate must be a CertificateExportablePk, or the cast throws.
            if (cert.GetType() == typeof(CertificateToken))
            {
                _pdfSignature = new PdfPkcs11Signature((CertificateToken)cert);
            }
            else
            {
                _pdfSignature = new PdfPkSignature((CertificateExportablePk)cert);
            }
            return _pdfSignature;
        }
        /// <summary>
        /// Genera una firma de Archivo con el cert dado.
        /// </summary>
        /// <param name="cert">El certificado a ser utilizado para la firma, puede ser exportable o token.</param>
        /// <returns>La firma del archivo.</returns>
        public static ISignature<byte[]> GetFileSignature(byte[] data, Certificate cert)
        {
            // A new signature each time: it holds the data, which differs from file to file.
            if (cert.GetType() == typeof(CertificateToken))
            {
                _fileSignature = new FilePkcs11Signature(data, (CertificateToken)cert);
            }
            else
            {
                _fileSignature = new FilePkSignature(data, (CertificateExportablePk)cert);
            }
            return _fileSignature;
        }

        public static void CloseSigners()
        {
            // Only token-backed signers have anything to close. Both fields are cleared in every
            // case, so the next request builds new signers.
            if (_pdfSignature != null &&
                _pdfSignature is PdfPkcs11Signature)
            {
                PdfPkcs11Signature pdfsig = (PdfPkcs11Signature)_pdfSignature;
                pdfsig.CloseSignature();
            }
            if (_fileSignature != null &&
                    _fileSignature is FilePkcs11Signature)
            {
                FilePkcs11Signature filesig = (FilePkcs11Signature)_fileSignature;
                filesig.CloseSignature();
            }
            _pdfSignature = null;
            _fileSignature = null;
        }
    }
}
