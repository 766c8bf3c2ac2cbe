/*
 * Obtains RFC 3161 time-stamp tokens for iTextSharp signing through its ITSAClient interface.
 * GetTimeStampToken wraps an imprint in a request with a nonce and a certificate request.
 * GetTSAResponse sends it by HTTP(S) POST or over raw TCP, depending on the URL scheme, then
 * validates the reply against the request and returns the encoded token. A configured certificate,
 * or else a user name and password, decides how the HTTP request authenticates. After each token
 * the size estimate is reset from the real token length, and an ITSAInfo set through SetTSAInfo
 * can inspect the token details.
 */
using iTextSharp.text.pdf.security;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace Elrelia.Signer.Core.Clients
{
    public class TSAClientCustom : ITSAClient
    {
        /// <summary>
        /// Initial guess, in bytes, of the token size that GetTokenSizeEstimate reports before any
        /// token has been fetched.
        /// </summary>
        public const int DEFAULTTOKENSIZE = 4096;
        public const string DEFAULTHASHALGORITHM = "SHA-256";
        /// <summary>
        /// When set, HTTP requests carry this certificate in headers and as a client certificate,
        /// and Basic authentication is skipped.
        /// </summary>
        protected internal Org.BouncyCastle.X509.X509Certificate tsaCert;
        /// <summary>
        /// Starts at the constructor value and is overwritten by each GetTSAResponse with the last
        /// token's length plus 32.
        /// </summary>
        protected internal int tokenSizeEstimate;
        protected internal string tsaPassword;
        protected internal string tsaURL;
        protected internal string tsaUsername;
        protected internal string digestAlgorithm;
        /// <summary>
        /// Optional; while null, token details are not passed on.
        /// </summary>
        protected Elrelia.Signer.Core.Timestamp.ITSAInfo tsaInfo = null;

        public TSAClientCustom(string url) : this(url, null, null, DEFAULTTOKENSIZE, DEFAULTHASHALGORITHM, null)
        {
        }

        public TSAClientCustom(string url, Org.BouncyCastle.X509.X509Certificate cert) : this(url, null, null, DEFAULTTOKENSIZE, DEFAULTHASHALGORITHM, cert)
        {
        }

        public TSAClientCustom(string url, string username, string password): this(url, username, password, DEFAULTTOKENSIZE, DEFAULTHASHALGORITHM, null)
        {
        }

        /// <summary>
        /// All other constructors chain here with null credentials or certificate, DEFAULTTOKENSIZE
        /// and SHA-256. Nothing is validated here; an unparsable URL fails only when a token is
        /// requested.
        /// </summary>
        public TSAClientCustom(string url, string username, string password, int tokSzEstimate, string digestAlgorithm, Org.BouncyCastle.X509.X509Certificate cert)
        {
            tsaURL = url;
            tsaUsername = username;
            tsaPassword = password;
            this.tokenSizeEstimate = tokSzEstimate;
            this.digestAlgorithm = digestAlgorithm;
            this.tsaCert = cert;
        }

        public void SetTSAInfo(Elrelia.Signer.Core.Timestamp.ITSAInfo tsaInfo)
        {
            this.tsaInfo = tsaInfo;
        }

        public virtual int GetTokenSizeEstimate()
        {
            return tokenSizeEstimate;
        }

        public Org.BouncyCastle.Crypto.IDigest GetMessageDigest()
        {
            // Resolves the configured algorithm name through iTextSharp's DigestAlgorithms; it is
            // the same name GetTimeStampToken puts into the request.
            return DigestAlgorithms.GetMessageDigest(digestAlgorithm);
        }

        /// <summary>
        /// Parses pairs of hex digits into bytes: "0aff" gives {0x0A, 0xFF}. An odd-length string
        /// loses its last digit because the array has Length / 2 entries, and a non-hex pair throws
        /// from Convert.ToByte.
        /// </summary>
        protected internal byte[] hex2Byte(string str)
        {
            byte[] bytes;
            bytes = new byte[str.Length / 2];
            for (int i = 0; i < bytes.Length; ++i)
            {
                bytes[i] = Convert.ToByte(str.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits with no separator: {0x0A, 0xFF} gives
        /// "0aff".
        /// </summary>
        protected internal string byte2hex(byte[] ba)
        {
            string s = "";
            string hex = "";
            for (int i = 0; i < ba.Length; i++)
            {
                hex = String.Format("{0:x2}", ba[i]);
                if (hex.Length == 1)
                {
                    s = s + "0" + hex;
                }
                else
                {
                    s += hex;
                }

                if (i < ba.Length - 1)
                    s = s + "";
            }
            return s;
        }


        public virtual byte[] GetTimeStampToken(byte[] imprint)
        {
            // Setup the time stamp request
            var tsqGenerator = new TimeStampRequestGenerator();
            // SetCertReq asks the TSA to include its signing certificate in the token.
            tsqGenerator.SetCertReq(true);

            // The nonce adds the clock ticks to the milliseconds since system start; Validate
            // later compares the response's nonce with this one.
            BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks + Environment.TickCount);
            // GetAllowedDigests turns the algorithm name into its OID, so the request names the
            // same algorithm as the imprint.
            TimeStampRequest request = tsqGenerator.Generate(DigestAlgorithms.GetAllowedDigests(digestAlgorithm), imprint, nonce);
            byte[] requestBytes = request.GetEncoded();

            // Call the communications layer
            return GetTSAResponse(requestBytes);
        }

        protected internal byte[] GetTSAResponse(byte[] requestBytes)
        {
            UriBuilder urlBuilder = new UriBuilder(tsaURL);
            Byte[] response = null;

            // Any scheme other than http, https or tcp throws before a connection is made. HTTP
            // and HTTPS always go by POST here, so the GET branch of GetHttpResponse is not
            // reached on this path.
            switch (urlBuilder.Uri.Scheme)
            {
                case "http":
                case "https":
                    response = GetHttpResponse(tsaURL, requestBytes, "POST"); //LET'S FORCE POST
                    break;
                case "tcp":
                    response = GetTcpResponse(tsaURL, requestBytes);
                    break;
                default:
                    throw new Exception("Unknown protocol.");
            }


            // Handle the TSA response
            TimeStampResponse tsaResponse = new TimeStampResponse(response);
            // The token must answer this request: its imprint, algorithm and nonce.
            tsaResponse.Validate(new TimeStampRequest(requestBytes));
            TimeStampToken tsToken = tsaResponse.TimeStampToken;

            if (tsToken == null)
            {
                throw new Exception("TSA '" + tsaURL + "' failed to return time stamp token: " + tsaResponse.Status);
            }

            TimeStampTokenInfo info = tsToken.TimeStampInfo; // to view details
            if (tsaInfo != null)
            {
                tsaInfo.InspectTimeStampTokenInfo(info);
            }

            byte[] encoded = tsToken.GetEncoded();

            // Example: a 3000-byte token sets the estimate to 3032, which GetTokenSizeEstimate
            // then reports for the next signature.
            tokenSizeEstimate = encoded.Length + 32;
            return encoded;
        }

        /// <summary>
        /// Sends the request over RFC 3161's TCP transport, framed as a four-byte big-endian
        /// length, one flag byte, then the DER request. It returns the reply with its five header
        /// bytes removed, or null if the client is not connected after Connect.
        /// </summary>
        protected internal byte[] GetTcpResponse(string tsaUri, byte[] tsr)
        {
            Stream tsa1Stream = null;

            UriBuilder hostUri = new UriBuilder(tsaUri);

            //Setup the RFC 3161 header
            Byte[] tsrHeader = new Byte[5];
            // The length counts the flag byte plus the request, and the flag byte stays zero.
            // Example: a 300-byte request gives length 301, written as 00 00 01 2D.
            int tsrLength = tsr.Length + 1;
            tsrHeader[0] = (byte)(tsrLength >> 24);
            tsrHeader[1] = (byte)(tsrLength >> 16 & 0xFF);
            tsrHeader[2] = (byte)(tsrLength >> 8 & 0xFF);
            tsrHeader[3] = (byte)(tsrLength & 0xFF);
            Byte[] tsrData = new byte[tsr.Length + tsrHeader.Length];
            tsrHeader.CopyTo(tsrData, 0);
            tsr.CopyTo(tsrData, tsrHeader.Length);

            using (TcpClient client = new TcpClient())
            {
                client.Connect(hostUri.Host, hostUri.Port);

                if (client.Connected == true)
                {
                    //Write the data
                    using (MemoryStream tsa1MemStream = new MemoryStream())
                    {
                        using (NetworkStream networkStream = client.GetStream())
                        {
                            networkStream.Write(tsrData, 0, tsrData.Length);

                            Byte[] data = new Byte[1024];
                            int bytes;

                            // The reply carries the same five-byte header; it is skipped from the
                            // first chunk read only, and startIndex drops to zero for every later
                            // chunk.
                            int startIndex = 5; // RFC 3161 Header
                            while ((bytes = networkStream.Read(data, 0, data.Length)) > 0)
                            {
                                tsa1MemStream.Write(data, startIndex, bytes - startIndex);
                                startIndex = 0;
                            }
                        }
                        tsa1Stream = new BufferedStream(tsa1MemStream);
                        client.Close();

                        if (tsa1Stream != null)
                        {
                            // The collected bytes are rewound and copied once more into a fresh
                            // array, which is what the method returns.
                            tsa1Stream.Position = 0;
                        }

                        Byte[] buffer = new Byte[16384];
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int read;
                            while ((read = tsa1Stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, read);
                            }
                            tsa1Stream.Close();
                            return ms.ToArray();
                        }
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Appends name=value with the value URL-encoded, putting &amp; before every pair except
        /// the first: two calls give "data=...&amp;workerId=2".
        /// </summary>
        protected internal void AppendUrlEncoded(StringBuilder sb, string name, string value)
        {
            if (sb.Length != 0) sb.Append("&");
            sb.Append(name);
            sb.Append("=");
            sb.Append(HttpUtility.UrlEncode(value));
        }

        /// <summary>
        /// Sends the request to the TSA and returns the raw response body. For GET, the request
        /// bytes travel hex-encoded in the query string with workerId and workerName. For POST, the
        /// raw DER request is the body, with content type application/timestamp-query.
        /// </summary>
        protected internal byte[] GetHttpResponse(string tsaUri, byte[] tsr, string methodName = "GET")
        {
            //https://docs.microsoft.com/en-us/dotnet/framework/network-programming/how-to-open-a-communications-link-through-a-proxy-server
            ServicePointManager.Expect100Continue = false;
            // ServicePointManager settings are process-wide, so turning off Expect: 100-continue
            // and limiting TLS to versions 1.0 to 1.2 also applies to every later HttpWebRequest
            // in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            StringBuilder postdata = new StringBuilder();
            this.AppendUrlEncoded(postdata, "data", this.byte2hex(tsr));
            this.AppendUrlEncoded(postdata, "workerId", "2");
            this.AppendUrlEncoded(postdata, "workerName", "TSA");

            // Get TSA response from input stream
            HttpWebRequest webRequest = null;
            if (methodName == "GET")
            {
                string completeUri = tsaUri + '?' + postdata.ToString();
                webRequest = (HttpWebRequest)WebRequest.Create(completeUri);
                postdata = null;
            }
            else
            {
                webRequest = (HttpWebRequest)WebRequest.Create(tsaUri);
            }

            if (methodName == "GET")
            {
                webRequest.Method = "GET";
            }
            else
            {
                webRequest.Method = "POST";
                webRequest.ContentType = "application/timestamp-query";
            }
            // Each request uses the proxy from ProxyHelper, follows redirects, opens a fresh
            // connection and bypasses caches.
            webRequest.Proxy = ProxyHelper.GetProxy();
            webRequest.PreAuthenticate = true;
            webRequest.AllowAutoRedirect = true;
            webRequest.KeepAlive = false;
            webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            // With a certificate configured, its serial, issuer and subject go into custom headers
            // and the certificate is attached to the request; the user name and password are then
            // ignored.
            if (tsaCert != null)
            {
                // Create cert
                X509Certificate2 cert2 = new X509Certificate2(tsaCert.GetEncoded());

                webRequest.Headers.Add("ClientCertSerialNumber", cert2.GetSerialNumberString());
                webRequest.Headers.Add("ClientCertIssuerName", cert2.IssuerName.Name);
                webRequest.Headers.Add("ClientCertSubjectName", cert2.SubjectName.Name);

                // Base64       
                byte[] strenc = Org.BouncyCastle.Utilities.Encoders.Base64.Encode(cert2.RawData);

                using (MemoryStream writeData = new MemoryStream())
                {
                    using (BinaryWriter writeStream = new BinaryWriter(writeData))
                    {
                        // Splits the Base64 text into 64-character lines joined by newlines, with
                        // none after the last line; 1000 characters give fifteen full lines and a
                        // final line of 40. The result is hex-encoded into the ClientCertRawData
                        // header.
                        for (int i = 0; i < strenc.Length; i += 64)
                        {
                            if (i + 64 < strenc.Length)
                            {
                                writeStream.Write(strenc, i, 64);
                                writeStream.Write('\n');
                            }
                            else
                            {
                                writeStream.Write(strenc, i, strenc.Length - i);
                            }
                        }
                    }
                    strenc = writeData.ToArray();
                }
                webRequest.Headers.Add("ClientCertRawData", byte2hex(strenc));

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Both the process-wide callback and this request's callback accept a server only
                // when the TLS handshake reported no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = ((object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                webRequest.ServerCertificateValidationCallback = ((object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });

                webRequest.Credentials = CredentialCache.DefaultCredentials;
                webRequest.ClientCertificates.Add(cert2);

            }
            else
            {
                // Basic authentication is written into the header directly, so it goes out with
                // the first request: "user" and "pass" give "Basic dXNlcjpwYXNz". A null password
                // adds nothing after the colon.
                if (tsaUsername != null && !tsaUsername.Equals(""))
                {
                    string authInfo = tsaUsername + ":" + tsaPassword;
                    authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
                    webRequest.Headers["Authorization"] = "Basic " + authInfo;

                    // NetworkCredential is set in addition only when both values are non-empty.
                    if (!string.IsNullOrEmpty(tsaUsername) && !string.IsNullOrEmpty(tsaPassword))
                    {
                        webRequest.Credentials = new NetworkCredential(tsaUsername, tsaPassword);
                    }
                }
            }

            // ContentLength must be set before the request stream is opened; the body is the raw
            // DER request bytes.
            if(methodName == "POST")
            {
                webRequest.ContentLength = tsr.Length;

                using (Stream s = webRequest.GetRequestStream())
                {
                    s.Write(tsr, 0, tsr.Length);
                    s.Flush();
                    s.Close();
                }
            }

            // Read response into MemoryStream
            WebResponse webResponse = webRequest.GetResponse();
            // GetResponse throws a WebException for HTTP error statuses, so only a successful body
            // is read here, copied in 16 KB chunks until the stream ends.
            Byte[] buffer = new Byte[16384];
            Byte[] tsaResponse = null;
            using (Stream stream = webResponse.GetResponseStream())
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    stream.Close();
                    tsaResponse = ms.ToArray();
                }
            }

            return tsaResponse;
        }
    }
}
