using System;
using System.IO;
using System.Net;

namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// Remote input and output of the signing process, the way the signing service does it: a
    /// file is downloaded into a local inbox, signed into a local outbox and posted to its URL.
    /// </summary>
    public class FileTransferHelper
    {
        private static string InboxDirectory
        {
            get { return PrepareDirectory(Constants.APP_DATA_PATH + "inbox"); }
        }

        private static string OutboxDirectory
        {
            get { return PrepareDirectory(Constants.APP_DATA_PATH + "outbox"); }
        }

        /// <summary>
        /// Downloads the URL into the inbox under the given name (a new name when that file is
        /// already there) and returns the local path.
        /// </summary>
        public static string DownloadFile(string sourceUrl, string fileName)
        {
            string destination = Path.Combine(InboxDirectory, fileName);

            if (File.Exists(destination))
                destination = Path.Combine(InboxDirectory, Guid.NewGuid().ToString() + Path.GetExtension(fileName));

            using (WebClient client = new WebClient())
            {
                SetSecurityProtocol(sourceUrl);
                client.DownloadFile(sourceUrl, destination);
            }

            return destination;
        }

        /// <summary>
        /// Posts the file to the URL with its name in the Filename query parameter, then deletes
        /// the local file. A failed request throws.
        /// </summary>
        public static void UploadFile(string source, string destUrl)
        {
            string fileName = Path.GetFileName(source);
            string url = destUrl + (destUrl.Contains("?") ? "&" : "?") + "Filename=" + Uri.EscapeDataString(fileName);

            using (WebClient client = new WebClient())
            {
                SetSecurityProtocol(destUrl);
                client.Headers.Add(HttpRequestHeader.ContentType, Path.GetExtension(source).ToLowerInvariant() == ".pdf" ? "application/pdf" : "application/octet-stream");
                client.UploadData(url, "POST", File.ReadAllBytes(source));
            }

            File.Delete(source);
        }

        /// <summary>
        /// True when the URL answers a HEAD request with a success status.
        /// </summary>
        public static bool CheckRemoteFile(string target)
        {
            try
            {
                SetSecurityProtocol(target);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
                request.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode < 300;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetOutboxPath(string fileName)
        {
            return Path.Combine(OutboxDirectory, fileName);
        }

        private static void SetSecurityProtocol(string url)
        {
            if (url.StartsWith("https"))
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private static string PrepareDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
