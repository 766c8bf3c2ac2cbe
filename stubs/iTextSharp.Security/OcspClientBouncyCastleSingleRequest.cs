// Adapter, not a served library: an OCSP client for one certificate, as the callers name it. It
// implements the port's IOcspClient and hands on to the port's OcspClientBouncyCastle.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public class OcspClientBouncyCastleSingleRequest : IOcspClient
    {
        readonly X509Certificate checkCert;
        readonly X509Certificate issuerCert;

        /// <summary>The chain starts with the certificate to check; its issuer is looked up in the chain.</summary>
        public OcspClientBouncyCastleSingleRequest(ICollection<X509Certificate> chain)
        {
            checkCert = chain?.FirstOrDefault();
            issuerCert = checkCert == null ? null : chain.FirstOrDefault(c => c.SubjectDN.Equivalent(checkCert.IssuerDN));
        }

        /// <summary>The encoded basic OCSP response from the certificate's OCSP responder if the status is good, or null.</summary>
        public byte[] GetEncoded()
        {
            string url = issuerCert == null ? null : CertificateUtil.GetOcspUrl(checkCert);
            if (url == null)
                return null;
            // As in iText 5, a status other than good (the port throws for revoked or unknown) or a failed request gives null.
            try
            {
                return new OcspClientBouncyCastle(checkCert, issuerCert, url).GetEncoded();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
