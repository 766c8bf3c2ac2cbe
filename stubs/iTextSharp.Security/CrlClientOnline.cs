// Adapter, not a served library: iText 5's CrlClientOnline, which iTextSharp.LGPLv2.Core lacks.
// It implements the port's ICrlClient and downloads the CRLs named in the certificates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public class CrlClientOnline : ICrlClient
    {
        readonly List<string> urls = new List<string>();

        /// <summary>Takes the CRL distribution point of each certificate of the chain.</summary>
        public CrlClientOnline(X509Certificate[] chain)
        {
            foreach (X509Certificate cert in chain)
            {
                string url = CertificateUtil.GetCrlUrl(cert);
                if (url != null && !urls.Contains(url))
                    urls.Add(url);
            }
        }

        /// <summary>The DER CRLs from the chain's URLs, or else from url or the certificate's own distribution point. A CRL that cannot be read is left out.</summary>
        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url)
        {
            if (checkCert == null)
                return null;
            List<string> list = new List<string>(urls);
            if (list.Count == 0)
            {
                if (url == null)
                    url = CertificateUtil.GetCrlUrl(checkCert);
                if (url == null)
                    return null;
                list.Add(url);
            }

            List<byte[]> crls = new List<byte[]>();
            foreach (string crlUrl in list)
            {
                try
                {
                    using (WebClient client = new WebClient())
                        crls.Add(client.DownloadData(crlUrl));
                }
                catch (WebException)
                {
                }
                catch (IOException)
                {
                }
            }
            return crls;
        }
    }
}
