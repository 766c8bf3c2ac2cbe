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
            var urls = GetUrls(cert);

            foreach(var url in urls)
            {
                VerifyCertificateCRLs(cert.SigningCertificate, url);
            }
        }

        private List<string> GetUrls(Elrelia.Signer.Core.Certificates.Certificate cert)
        {
            List<string> urls = new List<string>();

            Byte[] crldpExt = cert.SigningCertificate.GetExtensionValue(new Org.BouncyCastle.Asn1.DerObjectIdentifier(X509Extensions.CrlDistributionPoints.Id)).GetOctets();
            Asn1InputStream oct = new Asn1InputStream(crldpExt);
            Asn1Object obj = oct.ReadObject();

            CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
            foreach (var distP in dist.GetDistributionPoints())
            {
                GeneralNames generalNames = (GeneralNames)distP.DistributionPointName.Name;
                urls.Add(generalNames.GetNames()[0].Name.ToString());
            }

            return urls;
        }

        private void VerifyCertificateCRLs(X509Certificate cert, string url)
        {
            X509Crl crl = DownloadCRL(url);
            if (crl.IsRevoked(cert)) throw new Exception("Revoked Cert");
            if (crl.NextUpdate.Value < DateTime.Now) throw new Exception("Cert expired");
        }

        private X509Crl DownloadCRL(string crlUrl)
        {
            string innerHtml = HttpHelper.GetInnerHtml(crlUrl);
            Byte[] crlBinaries = HttpHelper.GetData(innerHtml);
            X509CrlParser parser = new X509CrlParser();
            X509Crl crl = parser.ReadCrl(crlBinaries);
            return crl;
        }
    }
}
