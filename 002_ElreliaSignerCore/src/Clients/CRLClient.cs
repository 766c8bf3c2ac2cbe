/*
 * Checks a certificate against the revocation lists named in its CRL Distribution Points
 * extension. Each URL is downloaded and the list is matched to the issuer by name and signature.
 * The certificate must not be on the list, and the list must not be past its next-update time.
 * Verify returns normally only if every URL passes; the first failure throws and ends the check.
 */
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Core.Clients
{
    class CrlClient
    {
        public void Verify(Elrelia.Signer.Core.Certificates.Certificate cert)
        {
            // URLs are read before the issuer is fetched, so a certificate without distribution
            // points fails before any network request.
            var urls = GetUrls(cert);
            var issuerCert = cert.GetIssuerCertificate();

            foreach(var url in urls)
            {
                VerifyCertificateCRLs(cert.SigningCertificate, issuerCert, url);
            }
        }

        private List<string> GetUrls(Elrelia.Signer.Core.Certificates.Certificate cert)
        {
            List<string> urls = new List<string>();

            Byte[] crldpExt = cert.SigningCertificate.GetExtensionValue(new Org.BouncyCastle.Asn1.DerObjectIdentifier(X509Extensions.CrlDistributionPoints.Id))?.GetOctets();
            if (crldpExt == null) throw new Exception("No CRL distribution point in the certificate");
            Asn1InputStream oct = new Asn1InputStream(crldpExt);
            Asn1Object crldpObject = oct.ReadObject();

            CrlDistPoint dist = CrlDistPoint.GetInstance(crldpObject);
            foreach (var distP in dist.GetDistributionPoints())
            {
                // Each distribution point is cast to a full-name list, and only its first general
                // name is taken as the URL.
                GeneralNames generalNames = (GeneralNames)distP.DistributionPointName.Name;
                urls.Add(generalNames.GetNames()[0].Name.ToString());
            }

            return urls;
        }

        private void VerifyCertificateCRLs(X509Certificate cert, X509Certificate issuerCert, string url)
        {
            X509Crl crl = DownloadCRL(url);
            // The CRL must be the issuer's: its issuer name and its signature by the issuer's key.
            if (!crl.IssuerDN.Equivalent(cert.IssuerDN)) throw new Exception("CRL of another issuer");
            crl.Verify(issuerCert.GetPublicKey());
            if (crl.IsRevoked(cert)) throw new Exception("Revoked Cert");
            // This compares the CRL's next-update time with the local clock: a list past that time
            // fails the check, whatever the certificate's own validity.
            if (crl.NextUpdate.Value < DateTime.Now) throw new Exception("Cert expired");
        }

        private X509Crl DownloadCRL(string crlUrl)
        {
            string innerHtml = HttpHelper.GetInnerHtml(crlUrl);
            Byte[] crlBinaries = HttpHelper.GetData(innerHtml);
            X509CrlParser parser = new X509CrlParser();
            return parser.ReadCrl(crlBinaries);
        }
    }
}
