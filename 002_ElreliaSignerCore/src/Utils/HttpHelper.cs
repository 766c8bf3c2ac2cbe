namespace Elrelia.Signer.Core.Utils
{
    using System.IO;
    using System.Net;
    using System.Text;

    public static class HttpHelper
    {
        /// <summary>
        /// Latin-1 maps every byte to one char and back, so binary content survives the string.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Downloads the content of the URL as text (through the configured proxy).
        /// </summary>
        public static string GetInnerHtml(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Proxy = ProxyHelper.GetProxy();
                client.Encoding = Latin1;
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// The bytes of content read by GetInnerHtml.
        /// </summary>
        public static byte[] GetData(string content)
        {
            return Latin1.GetBytes(content);
        }

        /// <summary>
        /// Posts the body and returns the response's bytes.
        /// </summary>
        public static byte[] PostData(string url, byte[] body, string contentType, string accept)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = accept;
            request.Proxy = ProxyHelper.GetProxy();
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
