/*
 * Signs PDFs fetched from URLs or decoded from base64 with a certificate resolved from a token,
 * then writes them to a local path or uploads them over HTTP. Each public action passes its inputs
 * to a private implementation. That implementation stages the source in the inbox, signs it
 * through SignWorker and, when the output target starts with "http", uploads it as a raw body or
 * as a multipart form. The SignFile overloads adjust the loaded Configuration for stamp size,
 * position, page, timestamping, restriction level and watermark, then delete the staged and
 * temporary files.
 */
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.WindowsService.Api.Controllers.Base;
using Elrelia.Signer.WindowsService.Exceptions;
using Elrelia.Signer.WindowsService.Helpers;
using Microsoft.Owin.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;


namespace Elrelia.Signer.WindowsService.Api.Controllers
{
    public class SignerController : BaseApiController
    {
        #region Variables
        protected const string LoginUri = "http://preprod-bpmcore.example/login";
        protected static CookieContainer Cookies { get; set; }
        #endregion

        #region GET
        /// <summary>
        /// GET action, so every argument, the token password included, arrives in the query string.
        /// That is why SignImpl masks the password before it logs the URL.
        /// </summary>
        [HttpGet]
        public string Sign(
            string input_url,
            string output_url,
            string suffix,
            string tokenUsername,
            string tokenPassword,
            bool returnMultiPart = false,
            int targetToken = 0,
            int targetCert = 0,
            string sessionID = null,
            string sessionToken = null,
            bool visibleStamp = true,
            string stampPositionX = null,
            string stampPositionY = null,
            string returnMultiPartFileAlias = "file",
            string page = "first",
            string watermarkPath = null,
            bool lockDocument = false,
            bool? disableTsa = null,
            string tsaURL = null
            )
        {
            return SignImpl(
                input_url,
                output_url,
                suffix,
                tokenUsername,
                tokenPassword,
                returnMultiPart,
                targetToken,
                targetCert,
                sessionID,
                sessionToken,
                visibleStamp,
                stampPositionX,
                stampPositionY,
                returnMultiPartFileAlias,
                page,
                watermarkPath,
                lockDocument,
                disableTsa,
                tsaURL
            );
        }

        /// <summary>
        /// Signs one downloaded file. With an "http" output it signs into the outbox and uploads
        /// the result, and the upload response body is appended to the success message. Otherwise
        /// it writes the signed file straight to the local output path. It logs each failure and
        /// throws it again to the caller, so the request fails.
        /// </summary>
        private string SignImpl(
            string input_url,
            string output_url,
            string suffix,
            string tokenUsername,
            string tokenPassword,
            bool returnMultiPart,
            int targetToken,
            int targetCert,
            string sessionID = null,
            string sessionToken = null,
            bool visibleStamp = true,
            string stampPositionX = null,
            string stampPositionY = null,
            string returnMultiPartFileAlias = "file",
            string page = "first",
            string watermarkPath = null,
            bool lockDocument = false,
            bool? disableTsa = null,
            string tsaURL = null
        )
        {
            // Masks the password before logging. For example "...&tokenPassword=abc123&page=last"
            // becomes "...&tokenPassword=***&page=last", because the pattern stops at the next
            // ampersand.
            LogHelper.Log.Info($"Sign request {Regex.Replace(Request.RequestUri.AbsoluteUri, "(tokenPassword=)[^&]*", "$1***", RegexOptions.IgnoreCase)}");

            try
            {
                string signedFileUrl = "";

                // FileHelper picks the local name, and DownloadFileToSign may still rename the
                // file (a GUID name on collision, ".pdf" added), so inboxFile is the path that
                // gets used.
                string inputFileName = FileHelper.GetValidFileName(input_url);
                string inboxFile = DownloadFileToSign(input_url, inputFileName, sessionID, sessionToken);

                // Any output starting with "http", https included, counts as an upload target. The
                // prefix check is case-sensitive.
                if (output_url.StartsWith("http"))
                {
                    // The signed copy keeps the input file name in the outbox, and the upload
                    // methods delete it after a successful POST.
                    string destination = this.GetOutboxDirectory() + inputFileName;

                    SignFile(inboxFile, destination, tokenUsername, tokenPassword, targetToken, targetCert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);

                    if (returnMultiPart)
                    {
                        signedFileUrl = UploadMultiPartSignedFile(destination, output_url, sessionID, sessionToken, returnMultiPartFileAlias);
                    }
                    else
                    {
                        signedFileUrl = UploadSignedFile(destination, output_url, sessionID, sessionToken);
                    }
                }
                else
                {
                    string destination;

                    // An existing folder receives name + suffix + extension. For example input
                    // "contract.pdf", suffix "_signed" and folder "C:\out" give
                    // "C:\out\contract_signed.pdf". Any other value is used as the full
                    // destination file path.
                    if (Directory.Exists(output_url))
                    {
                        string ext = new FileInfo(inputFileName).Extension;
                        string name = inputFileName.Substring(0, inputFileName.Length - ext.Length);

                        destination = output_url + @"\" + name + suffix + ext;
                    }
                    else
                    {
                        destination = output_url;
                    }

                    SignFile(inboxFile, destination, tokenUsername, tokenPassword, targetToken, targetCert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);
                }

                // signedFileUrl is empty for local output. For uploads it is the raw response
                // body, joined directly after the period with no separator.
                return $"File {inputFileName} successfully signed.{signedFileUrl}";
            }
            catch (HandledException he)
            {
                LogHelper.Log.Error("Error in Sign Api", he);

                throw he;
            }
            catch (Exception ex)
            {
                LogHelper.Log.Error("Unhandled error in Sign Api", ex);

                throw ex;
            }
        }

        /// <summary>
        /// JSON body for SignFromBase64. Fields left out of the body keep the initializers here,
        /// such as a visible stamp, page "first" and multipart alias "file". disableTsa is a plain
        /// bool, so it always reaches SignFile with a value.
        /// </summary>
        public class SignFromBase64Inputs
        {
            public string input_base64;
            public string input_filename;
            public string output_url;
            public string suffix;
            public bool returnMultiPart;
            public string tokenUsername;
            public string tokenPassword;
            public int targetToken;
            public int targetCert;
            public string sessionID;
            public string sessionToken;
            public bool visibleStamp = true;
            public string stampPositionX;
            public string stampPositionY;
            public string returnMultiPartAlias = "file";
            public string page = "first";
            public string watermarkPath;
            public bool lockDocument;
            public bool disableTsa;
            public string tsaUrl;
        }

        /// <summary>
        /// POST action with a JSON body. Credentials travel in the body, not the URL.
        /// </summary>
        [HttpPost]
        public string SignFromBase64([FromBody]SignFromBase64Inputs body)
        {
            return SignFromBase64Impl(
                body.input_base64,
                body.input_filename,
                body.output_url,
                body.suffix,
                body.returnMultiPart,
                body.tokenUsername,
                body.tokenPassword,
                body.targetToken,
                body.targetCert,
                body.sessionID,
                body.sessionToken,
                body.visibleStamp,
                body.stampPositionX,
                body.stampPositionY,
                body.returnMultiPartAlias,
                body.page,
                body.watermarkPath,
                body.lockDocument,
                body.disableTsa,
                body.tsaUrl
            );
        }

        #endregion

        /// <summary>
        /// Same flow as SignImpl, except the source comes from base64 text written into the inbox
        /// instead of a download. A malformed base64 string ends in the generic catch, which logs
        /// it and throws it again.
        /// </summary>
        private string SignFromBase64Impl(
            string input_base64,
            string input_filename,
            string output_url,
            string suffix,
            bool returnMultiPart,
            string tokenUsername = null,
            string tokenPassword = null,
            int targetToken = 0,
            int targetCert = 0,
            string sessionID = null,
            string sessionToken = null,
            bool visibleStamp = true,
            string stampPositionX = null,
            string stampPositionY = null,
            string returnMultiPartAlias = "file",
            string page = "first",
            string watermarkPath = null,
            bool lockDocument = false,
            bool? disableTsa = null,
            string tsaURL = null
        )
        {
            LogHelper.Log.Info($"SignBase64 request {Request.RequestUri}");
            try
            {
                string signedFileUrl = "";

                // Path.GetFileName strips any folder parts, so "..\..\report.pdf" becomes
                // "report.pdf". A null name stays null and is rejected below.
                input_filename = Path.GetFileName(input_filename);

                // Names that are empty or only dots would resolve to a folder, not a file, so they
                // stop the request with a HandledException.
                if (string.IsNullOrEmpty(input_filename) || input_filename == "." || input_filename == "..")
                {
                    throw new HandledException("Invalid file name.");
                }

                string inboxFile = ConvertToFileToSign(input_base64, input_filename);

                if (output_url.StartsWith("http"))
                {
                    string destination = this.GetOutboxDirectory() + input_filename;

                    SignFile(inboxFile, destination, tokenUsername, tokenPassword, targetToken, targetCert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);

                    if (returnMultiPart)
                    {
                        signedFileUrl = UploadMultiPartSignedFile(destination, output_url, sessionID, sessionToken, returnMultiPartAlias);
                    }
                    else
                    {
                        signedFileUrl = UploadSignedFile(destination, output_url, sessionID, sessionToken);
                    }
                }
                else
                {
                    string destination;

                    // Uses the same folder-or-file rule as SignImpl to pick the local destination.
                    if (Directory.Exists(output_url))
                    {
                        string ext = new FileInfo(input_filename).Extension;
                        string name = input_filename.Substring(0, input_filename.Length - ext.Length);

                        destination = output_url + @"\" + name + suffix + ext;
                    }
                    else
                    {
                        destination = output_url;
                    }

                    SignFile(inboxFile, destination, tokenUsername, tokenPassword, targetToken, targetCert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);
                }

                return $"File {input_filename} successfully signed.{signedFileUrl}";
            }
            catch (HandledException he)
            {
                LogHelper.Log.Error("Error in SignBase64", he);

                throw he;
            }
            catch (Exception ex)
            {
                LogHelper.Log.Error("Unhandled error in SignBase64", ex);

                throw ex;
            }
        }

        /// <summary>
        /// JSON body for SignMultiple. It has one output target and one set of stamp, TSA and
        /// credential options, shared by every URL in input_urls.
        /// </summary>
        public class SignMultipleInputs
        {
            public string[] input_urls;
            public string output_url;
            public string suffix;
            public bool returnMultiPart;
            public string tokenUsername;
            public string tokenPassword;
            public int targetToken;
            public int targetCert;
            public string sessionID;
            public string sessionToken;
            public bool visibleStamp = true;
            public string stampPositionX;
            public string stampPositionY;
            public string returnMultiPartAlias = "file";
            public string page = "first";
            public string watermarkPath;
            public bool lockDocument;
            public bool disableTsa;
            public string tsaUrl;
        }

        /// <summary>
        /// POST action that signs several URLs with one certificate and returns one result line per
        /// file.
        /// </summary>
        [HttpPost]
        public string SignMultiple([FromBody]SignMultipleInputs body)
        {
            return SignMultipleImpl(
                body.input_urls,
                body.output_url,
                body.suffix,
                body.returnMultiPart,
                body.tokenUsername,
                body.tokenPassword,
                body.targetToken,
                body.targetCert,
                body.sessionID,
                body.sessionToken,
                body.visibleStamp,
                body.stampPositionX,
                body.stampPositionY,
                body.returnMultiPartAlias,
                body.page,
                body.watermarkPath,
                body.lockDocument,
                body.disableTsa,
                body.tsaUrl
            );
        }

        /// <summary>
        /// Resolves the certificate once, before the loop, so a token failure throws out of the
        /// method before any file is touched. After that, each file's errors are caught and written
        /// into the result text, and the loop moves on to the next URL.
        /// </summary>
        private string SignMultipleImpl(
            string[] input_urls,
            string output_url,
            string suffix,
            bool returnMultiPart = false,
            string tokenUsername = null,
            string tokenPassword = null,
            int targetToken = 0,
            int targetCert = 0,
            string sessionID = null,
            string sessionToken = null,
            bool visibleStamp = true,
            string stampPositionX = null,
            string stampPositionY = null,
            string returnMultiPartAlias = "file",
            string page = "first",
            string watermarkPath = null,
            bool lockDocument = false,
            bool? disableTsa = null,
            string tsaURL = null
        )
        {
            LogHelper.Log.Info($"Mass sign request {Request.RequestUri}");

            StringBuilder result = new StringBuilder();
            // Reused for every file through the SignFile overload that takes a Certificate, so the
            // token is not resolved again for each file.
            Certificate cert = ObtainCertificate(tokenUsername, tokenPassword, targetToken, targetCert);

            foreach (string input_url in input_urls)
            {
                // Declared outside the try so the catch blocks can name the file. If
                // GetValidFileName itself fails, the error line shows an empty name.
                string inputFileName = "";

                try
                {
                    string signedFileUrl = "";

                    inputFileName = FileHelper.GetValidFileName(input_url);
                    string inboxFile = DownloadFileToSign(input_url, inputFileName, sessionID, sessionToken);

                    if (output_url.StartsWith("http"))
                    {
                        string destination = this.GetOutboxDirectory() + inputFileName;

                        // Uses the Certificate overload, which also stops on a null source or
                        // destination before signing.
                        SignFile(inboxFile, destination, cert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);

                        if (returnMultiPart)
                        {
                            signedFileUrl = UploadMultiPartSignedFile(destination, output_url, sessionID, sessionToken, returnMultiPartAlias);
                        }
                        else
                        {
                            signedFileUrl = UploadSignedFile(destination, output_url, sessionID, sessionToken);
                        }
                    }
                    else
                    {
                        string destination;

                        if (Directory.Exists(output_url))
                        {
                            string ext = new FileInfo(inputFileName).Extension;
                            string name = inputFileName.Substring(0, inputFileName.Length - ext.Length);

                            destination = output_url + @"\" + name + suffix + ext;
                        }
                        else
                        {
                            destination = output_url;
                        }

                        SignFile(inboxFile, destination, cert, visibleStamp, stampPositionX, stampPositionY, page, watermarkPath, lockDocument, disableTsa, tsaURL);
                    }

                    result.AppendLine($"File {inputFileName} successfully signed.{signedFileUrl}");
                }
                catch (HandledException he)
                {
                    LogHelper.Log.Error("Error in Sign Api", he);

                    result.AppendLine($"Error signing file {inputFileName}: {he.Message}");
                }
                catch (Exception ex)
                {
                    LogHelper.Log.Error("Unexpected error in Sign Api", ex);

                    result.AppendLine($"Error signing file {inputFileName}: {ex.Message}");
                }
            }

            // Returns one line per input URL, success or error, in input order. An empty array
            // returns an empty string.
            return result.ToString();
        }

        /// <summary>
        /// Downloads the source into the inbox and returns the final local path. The sessionID and
        /// sessionToken headers are sent only when both are non-empty.
        /// </summary>
        private string DownloadFileToSign(string url, string fileName, string sessionID = null, string sessionToken = null)
        {
            string destination = this.GetInboxDirectory() + fileName;

            // Avoids overwriting a file already staged under the same name. The GUID name has no
            // extension, which the PDF check below adds back.
            if (File.Exists(destination))
            {
                destination = this.GetInboxDirectory() + Guid.NewGuid().ToString();
            }

            using (WebClient client = new WebClient())
            {
                if (url.StartsWith("https"))
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                    // applies to later connections made anywhere in the service.
                    const SecurityProtocolType Protocols = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    ServicePointManager.SecurityProtocol = Protocols;
                    ServicePointManager.SecurityProtocol = Protocols;
                }

                if (!string.IsNullOrEmpty(sessionID) && !string.IsNullOrEmpty(sessionToken))
                {
                    // sessionID is sent unchanged as the whole Cookie header value, so the caller
                    // must pass it already formatted as a cookie string.
                    client.Headers.Add("Cookie: " + sessionID);
                    client.Headers.Add("sessionToken: " + sessionToken);
                }

                client.DownloadFile(url, destination);

                // Takes the part after the slash of the MIME type found for the downloaded file.
                // If it is "pdf" and the name lacks ".pdf", the file is renamed. For example a
                // GUID-named download becomes "<guid>.pdf".
                string Extension = MimeHelper.GetMimeType(destination).Split('/')[1].ToLowerInvariant();

                if (Extension.Equals("pdf") && !destination.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(destination, destination + ".pdf");
                    destination += ".pdf";
                }
            }

            return destination;
        }

        /// <summary>
        /// Writes the decoded bytes under the bare file name in the inbox. File.WriteAllBytes
        /// replaces an existing file of that name, unlike the download path, which switches to a
        /// GUID name.
        /// </summary>
        private string ConvertToFileToSign(string base64String, string fileName)
        {
            byte[] file = Convert.FromBase64String(base64String);

            string destination = this.GetInboxDirectory() + Path.GetFileName(fileName);

            File.WriteAllBytes(destination, file);

            return destination;
        }

        /// <summary>
        /// Signs using token credentials. The certificate is resolved on every call with the
        /// password and token and certificate indexes, and a null result stops the request with a
        /// HandledException.
        /// </summary>
        [STAThread]
        private void SignFile(string src, string dest, string user = null, string pass = null, int targetToken = 0, int targetCert = 0, bool visibleStamp = true, string stampPositionX = null, string stampPositionY = null, string page = "first", string watermarkPath = null, bool lockDocument = false, bool? disableTsa = null, string tsaURL = null)
        {
            AutoTokenHelper tokenHelper = new AutoTokenHelper();            
            Certificate cert = tokenHelper.AutoResolve(pass, targetToken, targetCert);

            if (cert == null)
                throw new HandledException("No certificate could be selected.");
            SignWorker signer = new SignWorker();

            // Loaded per call and then changed only for this request's options.
            Configuration configuration = GetSignatureConfig();

            // Turning TSA off wins over an override URL, because the URL is applied only while Tsa
            // is still set.
            if (disableTsa.HasValue && disableTsa.Value)
            {
                configuration.Tsa = null;
            }

            if (!string.IsNullOrEmpty(tsaURL) && configuration.Tsa != null)
            {
                configuration.Tsa.Url = tsaURL;
            }

            // Scales against an A4 width of 210. A page width of 210 gives a ratio of 1, so the
            // box is 35 by 27 and the positions are used as given. Narrower pages give a larger
            // ratio, which shrinks the box and multiplies the position.
            var PageSize = PdfHelper.GetPageSize(src);
            var ratio = 210 / PageSize.Item1; // A4 width

            configuration.Appareance.SignatureBoxWidth = 35 / ratio;
            configuration.Appareance.SignatureBoxHeight = 27 / ratio;

            // An empty coordinate keeps the configured position, which is still multiplied by the
            // ratio. Given coordinates are parsed with the invariant culture, so "12.5" works in
            // every locale and "12,5" does not.
            configuration.Appareance.PositionX = ratio * (string.IsNullOrEmpty(stampPositionX) ? configuration.Appareance.PositionX : double.Parse(stampPositionX, CultureInfo.InvariantCulture));
            configuration.Appareance.PositionY = ratio * (string.IsNullOrEmpty(stampPositionY) ? configuration.Appareance.PositionY : double.Parse(stampPositionY, CultureInfo.InvariantCulture));

            configuration.Appareance.Visible = visibleStamp;

            // Only "last" and "all" change the configured page. "first" or any other text leaves
            // the page from the loaded configuration.
            if (page == "last")
            {
                configuration.Appareance.Page = "0";
            }
            if (page == "all")
            {
                configuration.Appareance.Page = "2";
            }

            // Locking certifies the document with no changes allowed. Otherwise form filling and
            // annotations stay allowed.
            if (lockDocument)
            {
                configuration.RestrictionLevel = (int)RestrictionLevels.CERTIFIED_NO_CHANGES_ALLOWED;
            }
            else
            {
                configuration.RestrictionLevel = (int)RestrictionLevels.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
            }

            string tmpFile = null;
            if (!string.IsNullOrEmpty(watermarkPath))
            {
                // A watermark given as a URL is downloaded to a temporary file, and the local path
                // replaces the URL before it goes into the configuration. A local path is used as
                // is.
                if (watermarkPath.Contains("http://") || watermarkPath.Contains("https://"))
                {
                    var fileNameSplitted = watermarkPath.Split('.');
                    var extension = fileNameSplitted.Last();
                    tmpFile = Path.GetTempPath() + Guid.NewGuid().ToString() + "." + extension;

                    using (WebClient client = new WebClient())
                        client.DownloadFile(watermarkPath, tmpFile);

                    watermarkPath = tmpFile;
                }

                configuration.Appareance.WatermarkFrom = watermarkPath;
            }

            // Blocks until the asynchronous signing completes, so the files can be deleted safely
            // afterwards.
            signer.Sign(src, dest, cert, configuration).Wait();

            // Removes the staged inbox file and any downloaded watermark once signing has
            // returned.
            DeleteFile(src);
            if (tmpFile != null)
                DeleteFile(tmpFile);
        }

        
        /// <summary>
        /// Signs with a certificate that is already resolved, as SignMultipleImpl does. Apart from
        /// the null checks and the certificate source, the configuration steps match the overload
        /// above.
        /// </summary>
        [STAThread]
        private void SignFile(string src, string dest, Certificate cert, bool visibleStamp = true, string stampPositionX = null, string stampPositionY = null, string page = "first", string watermarkPath = null, bool lockDocument = false, bool? disableTsa = null, string tsaUrl = null)
        {
            if (src == null || dest == null)
            {
                // Builds the message from which path is null. A null source alone gives "Source",
                // a null destination alone gives "Destination", and both give "Source and
                // destination".
                string fileName = src != null
                    ? "Destination"
                    : dest == null
                        ? "Source and destination"
                        : "Source";

                throw new HandledException(fileName + " cannot be null.");
            }
            if (cert == null)
            {
                throw new HandledException("No cert selected");
            }

            SignWorker signer = new SignWorker();

            // Same A4-based scaling as the first overload, computed from the source file before
            // the configuration is loaded.
            var PageSize = PdfHelper.GetPageSize(src);
            var ratio = 210 / PageSize.Item1; // A4 width

            var configuration = GetSignatureConfig();            

            if (disableTsa.HasValue && disableTsa.Value)
            {
                configuration.Tsa = null;
            }

            if (!string.IsNullOrEmpty(tsaUrl) && configuration.Tsa != null)
            {
                configuration.Tsa.Url = tsaUrl;
            }

            configuration.Appareance.SignatureBoxWidth = 35 / ratio;
            configuration.Appareance.SignatureBoxHeight = 27 / ratio;

            configuration.Appareance.PositionX = ratio * (string.IsNullOrEmpty(stampPositionX) ? configuration.Appareance.PositionX : double.Parse(stampPositionX, CultureInfo.InvariantCulture));
            configuration.Appareance.PositionY = ratio * (string.IsNullOrEmpty(stampPositionY) ? configuration.Appareance.PositionY : double.Parse(stampPositionY, CultureInfo.InvariantCulture));

            configuration.Appareance.Visible = visibleStamp;

            if (page == "last")
            {
                configuration.Appareance.Page = "0";
            }
            if (page == "all")
            {
                configuration.Appareance.Page = "2";
            }

            if (lockDocument)
            {
                configuration.RestrictionLevel = (int)RestrictionLevels.CERTIFIED_NO_CHANGES_ALLOWED;
            }
            else
            {
                configuration.RestrictionLevel = (int)RestrictionLevels.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
            }

            string tmpFile = null;
            if (!string.IsNullOrEmpty(watermarkPath))
            {

                if (watermarkPath.Contains("http://") || watermarkPath.Contains("https://"))
                {
                    var fileNameSplitted = watermarkPath.Split('.');
                    var extension = fileNameSplitted.Last();
                    tmpFile = Path.GetTempPath() + Guid.NewGuid().ToString() + "." + extension;

                    using (WebClient client = new WebClient())
                        client.DownloadFile(watermarkPath, tmpFile);

                    watermarkPath = tmpFile;
                }

                configuration.Appareance.WatermarkFrom = watermarkPath;
            }

            // Waits for signing, then deletes the staged source and the temporary watermark, as in
            // the other overload.
            signer.Sign(src, dest, cert, configuration).Wait();

            DeleteFile(src);
            if (tmpFile != null)
                DeleteFile(tmpFile);
        }

        /// <summary>
        /// Resolves one certificate from the token password and the token and certificate indexes,
        /// and throws a HandledException when none is found.
        /// </summary>
        [STAThread]
        private Certificate ObtainCertificate(string username = null, string password = null, int targetToken = 0, int targetCert = 0)
        {
            AutoTokenHelper tokenHelper = new AutoTokenHelper();
            Certificate cert = tokenHelper.AutoResolve(password, targetToken, targetCert);

            if (cert == null)
                throw new HandledException("No certificate could be selected.");

            return cert;
        }

        /// <summary>
        /// POSTs the signed file as a raw application/pdf body, with the file name added as a
        /// Filename query parameter. It returns the response body as text and deletes the local
        /// file only after a successful response.
        /// </summary>
        private string UploadSignedFile(string signedFile, string url, string sessionID = null, string sessionToken = null)
        {
            string signedFileUrl = "";

            FileStream fs = new FileStream(signedFile, FileMode.Open);
            string fileName = Path.GetFileName(signedFile);
            HttpContent sc = new StreamContent(fs);
            sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");

            // With handler cookies turned off, the Cookie header set by hand below is sent exactly
            // as given.
            HttpClientHandler httpClientHandler = new HttpClientHandler()
            {
                UseCookies = false,
            };

            using (HttpClient httpClient = new HttpClient(httpClientHandler))
            {
                string url_parameters = url;
                var querystringParams = new Dictionary<string, string>
                {
                    { "Filename", fileName }
                };
                url_parameters = WebUtilities.AddQueryString(url_parameters, querystringParams);

                using var request = new HttpRequestMessage(HttpMethod.Post, url_parameters);
                request.Content = sc;

                if (!string.IsNullOrEmpty(sessionID) && !string.IsNullOrEmpty(sessionToken))
                {
                    request.Headers.Add("Cookie", sessionID);
                    request.Headers.Add("sessionToken", sessionToken);
                }

                using HttpResponseMessage response = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;

                // A non-success status throws before the deletion below, so the signed file stays
                // in the outbox.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HandledException($"Error uploading signed file ({fileName}) to: {url} || Status code: {(int)response.StatusCode}.");
                }

                // The body text becomes signedFileUrl, which the caller appends to its success
                // message.
                if (response.Content != null)
                {
                    signedFileUrl = ContentToString(response.Content);
                }
            }

            DeleteFile(signedFile);

            return signedFileUrl;
        }

        /// <summary>
        /// Uploads the signed file as one part of a multipart form, with part name outputAlias, the
        /// file name as its file name and outputFormat as its content type. The file name is also
        /// added to the query string. The return value and deletion rules match UploadSignedFile.
        /// </summary>
        private string UploadMultiPartSignedFile(string signedFile, string url, string sessionID = null, string sessionToken = null, string outputAlias = "file", string outputFormat = "application/pdf")
        {
            string signedFileUrl = "";

            FileStream fs = new FileStream(signedFile, FileMode.Open);
            string fileName = Path.GetFileName(signedFile);
            HttpContent sc = new StreamContent(fs);            

            // The boundary adds the current local time, in invariant format, to a fixed prefix.
            using (var formContent = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture)))
            {
                formContent.Add(sc, outputAlias, fileName);
                sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(outputFormat);

                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    UseCookies = false,
                };

                using (HttpClient httpClient = new HttpClient(httpClientHandler))
                {
                    string url_parameters = url;
                    var querystringParams = new Dictionary<string, string>
                    {
                        { "Filename", fileName }
                    };
                    url_parameters = WebUtilities.AddQueryString(url_parameters, querystringParams);

                    // With both session values present, a request message carries the Cookie and
                    // sessionToken headers. Otherwise the form goes through a plain PostAsync
                    // without them.
                    if (!string.IsNullOrEmpty(sessionID) && !string.IsNullOrEmpty(sessionToken))
                    {

                        var request = new HttpRequestMessage(HttpMethod.Post, url_parameters);
                        request.Content = formContent;

                        request.Headers.Add("Cookie", sessionID);
                        request.Headers.Add("sessionToken", sessionToken);

                        using (HttpResponseMessage response = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result)
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new HandledException($"Error uploading signed file ({fileName}) to: {url} || Status code: {(int)response.StatusCode}.");
                            }

                            if (response.Content != null)
                            {
                                signedFileUrl = ContentToString(response.Content);
                            }
                        }
                    }
                    else
                    {
                        using (HttpResponseMessage response = httpClient.PostAsync(url_parameters, formContent).Result)
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new HandledException($"Error uploading signed file ({fileName}) to: {url} || Status code: {(int)response.StatusCode}.");
                            }

                            if (response.Content != null)
                            {
                                signedFileUrl = ContentToString(response.Content);
                            }
                        }
                    }
                }
            }

            // Reached only when the chosen branch got a success status, since failures throw
            // first.
            DeleteFile(signedFile);

            return signedFileUrl;
        }

        /// <summary>
        /// Blocks on reading the whole response body as a string.
        /// </summary>
        public string ContentToString(HttpContent httpContent)
        {
            return httpContent.ReadAsStringAsync().Result;
        }
    }
}
