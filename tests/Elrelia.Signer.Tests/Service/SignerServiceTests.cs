/*
 * Starts the signer service once for the test class through ServiceFixture, drives its HTTP
 * endpoints, and checks the signed PDFs with the pdfsig tool. The fixture stores a SoftHSM
 * provider, finds the token and certificate indexes the requests name, and runs a local
 * HttpListener that answers every GET with the same generated PDF and records every POST in
 * Uploads. Requests are built by SignQuery or serialised to JSON by Post, and each is sent
 * synchronously by blocking on Result. A test that starts a second SignerApplicationContext ends
 * it with ServiceFixture.Exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Service;
using Elrelia.Signer.Tests.Support;
using Elrelia.Signer.WindowsService.Api.Controllers;
using log4net;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json;
using Xunit;

namespace Elrelia.Signer.Tests.Service
{
    // The service started as its Program starts it (SignerApplicationContext, needs an X display: xvfb-run),
    // with the SoftHSM token "ElreliaTest", and a local web server for the input and upload URLs.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The running service; its Url is the base address that every request in the tests is
        /// built on.
        /// </summary>
        public readonly SignerApplicationContext Context;
        /// <summary>
        /// Three minutes is well above HttpClient's default of 100 seconds, so a slow sign request
        /// is waited for instead of being cancelled.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        public readonly string WebUrl;
        /// <summary>
        /// Filled by Serve with every POST the service sends to an output URL: the Filename query
        /// value, the content type and the raw body.
        /// </summary>
        public readonly ConcurrentQueue<(string Filename, string ContentType, byte[] Body)> Uploads = new ConcurrentQueue<(string, string, byte[])>();
        /// <summary>
        /// Positions in the token list and in that token's certificate list, the form the
        /// targetToken and targetCert parameters take; FindIndex gives -1 when nothing matches.
        /// </summary>
        public readonly int TargetToken, TargetCert;
        private readonly HttpListener web = new HttpListener();

        public ServiceFixture()
        {
            // The provider list is replaced with the SoftHSM library, and CRL and OCSP checks are
            // turned off, then saved before the context below is created.
            var config = Configuration.Load();
            TestEnv.UseSoftHsmProviders(config);
            config.CheckCrl = false;
            config.CheckOcsp = false;
            config.Save();
            new ServiceConfiguration { ServiceHTTPSMode = false }.Save();

            // Maps each provider's name to its library path, the form TokenHelper takes.
            var libraries = config.Providers.ToDictionary(x => x.Name, x => x.Hardware);
            var tokens = TokenHelper.GetTokens(libraries);
            // The first token whose label starts with ElreliaTest; its certificates are then read
            // with the test PIN from the token key at the same position.
            TargetToken = tokens.Values.ToList().FindIndex(x => x.StartsWith("ElreliaTest"));
            TargetCert = TokenHelper.GetCerts(libraries, tokens.Keys.ElementAt(TargetToken), TestEnv.Pin).FindIndex(x => x.Name == "Elrelia Signer");

            // The listener takes a port free on loopback; HttpListener prefixes must end in a
            // slash.
            WebUrl = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
            web.Prefixes.Add(WebUrl);
            web.Start();
            // Serve runs on the thread pool until Dispose closes the listener.
            Task.Run(() => Serve());

            // The controllers are found among the loaded assemblies: load the service program's, as running it does.
            _ = typeof(SignerController).Assembly;
            // The context is created on the UI thread, where its dialogs and the exit message are
            // handled.
            Context = UiThread.Run(() => new SignerApplicationContext());
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so this PDF exists before
        /// Serve can reply with it; it is made once in a fresh temp folder.
        /// </summary>
        public byte[] Pdf { get; } = File.ReadAllBytes(TestEnv.MakePdf(Path.Combine(TestEnv.NewTempDir(), "in.pdf")));

        private void Serve()
        {
            while (web.IsListening)
            {
                HttpListenerContext c;
                // GetContext blocks until a request arrives; after web.Close it throws, and the
                // loop ends.
                try { c = web.GetContext(); } catch (Exception) { return; }
                // Every GET path gets this same PDF, so the file name in an input URL only sets
                // the name the service reports and writes.
                byte[] reply = Pdf;
                if (c.Request.HttpMethod == "POST")
                {
                    var body = new MemoryStream();
                    c.Request.InputStream.CopyTo(body);
                    Uploads.Enqueue((c.Request.QueryString["Filename"], c.Request.ContentType, body.ToArray()));
                    // The service adds this reply to its own message, which gives "successfully
                    // signed. stored" in Sign_UploadsToOutputUrl.
                    reply = Encoding.UTF8.GetBytes(" stored");
                }
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        }

        // Exit on the UI thread, as the tray item does: its Application.Exit posts a WM_QUIT to that thread's queue,
        // which Program's message loop would take; take it here, or the next dialog there would end at once (Cancel).
        public static void Exit(SignerApplicationContext context) => UiThread.Run(() =>
        {
            context.Exit(null, EventArgs.Empty);
            Application.DoEvents();
        });

        public void Dispose()
        {
            // The service is stopped first, while the listener can still answer it.
            Exit(Context);
            web.Close();
        }
    }

    /// <summary>
    /// All tests share one fixture and one running service; the assembly runs them one at a time.
    /// </summary>
    public class SignerServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture f;

        public SignerServiceTests(ServiceFixture fixture)
        {
            f = fixture;
        }

        private (HttpStatusCode, string) Get(string query)
        {
            // The status and body are returned even for error codes, so tests can assert on a 500
            // and its message.
            var response = f.Client.GetAsync(f.Context.Url + "signer/sign?" + query).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private (HttpStatusCode, string) Post(string action, object body)
        {
            // The anonymous object's property names become the JSON keys as written, such as
            // input_base64 and output_url.
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = f.Client.PostAsync(f.Context.Url + "signer/" + action, content).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private string SignQuery(string name, string output, int token)
        {
            return "input_url=" + Uri.EscapeDataString(f.WebUrl + name) + "&output_url=" + Uri.EscapeDataString(output)
                + "&suffix=_signed&tokenUsername=&tokenPassword=" + TestEnv.Pin + "&targetToken=" + token + "&targetCert=" + f.TargetCert + "&disableTsa=true";
        }

        private static void AssertValidSignature(string pdf)
        {
            // Run throws on a nonzero exit, so a pdfsig failure also fails the test.
            string output = TestEnv.Run("pdfsig", "\"" + pdf + "\"");
            Assert.Contains("Signature is Valid", output);
            Assert.Contains("Common Name: Test Signer", output);
        }

        private static void AssertValidSignature(byte[] pdf)
        {
            // pdfsig reads a path, so uploaded bytes are first written to a new temp folder.
            string path = Path.Combine(TestEnv.NewTempDir(), "upload.pdf");
            File.WriteAllBytes(path, pdf);
            AssertValidSignature(path);
        }

        [Fact]
        public void Sign_FromUrl_IntoFolder_WithSuffix()
        {
            string dir = TestEnv.NewTempDir();
            // A MemoryAppender is attached to the ApplicationLog repository to capture the request
            // line; the finally block resets it so that later tests run without it.
            var repository = LogManager.GetLogger("ApplicationLog").Logger.Repository;
            var log = new MemoryAppender();
            BasicConfigurator.Configure(repository, log);

            try
            {
                var (status, body) = Get(SignQuery("get.pdf", dir, f.TargetToken));

                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Contains("File get.pdf successfully signed.", body);
                // The output is the folder plus the input name without its extension, plus the
                // suffix: get.pdf with _signed gives get_signed.pdf.
                AssertValidSignature(Path.Combine(dir, "get_signed.pdf"));
                // The request is logged without the token password.
                string request = log.GetEvents().Select(x => x.RenderedMessage).Single(x => x.StartsWith("Sign request"));
                // The PIN is masked as ***, followed by & because tokenPassword is not the last
                // parameter.
                Assert.Contains("tokenPassword=***&", request);
                Assert.DoesNotContain("tokenPassword=" + TestEnv.Pin, request);
            }
            finally
            {
                repository.ResetConfiguration();
            }
        }

        [Fact]
        public void SignFromBase64_IntoFile()
        {
            // Here output_url names a file, and the signature is checked at that exact path.
            string output = Path.Combine(TestEnv.NewTempDir(), "out.pdf");

            var (status, body) = Post("signFromBase64", new
            {
                input_base64 = Convert.ToBase64String(f.Pdf), input_filename = "b64.pdf", output_url = output, suffix = "_signed",
                tokenPassword = TestEnv.Pin, targetToken = f.TargetToken, targetCert = f.TargetCert, disableTsa = true
            });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("File b64.pdf successfully signed.", body);
            AssertValidSignature(output);
        }

        [Fact]
        public void SignMultiple_TwoUrls_IntoFolder()
        {
            string dir = TestEnv.NewTempDir();

            // Both inputs come from the local listener, are signed into one folder, and are
            // reported in one body.
            var (status, body) = Post("signMultiple", new
            {
                input_urls = new[] { f.WebUrl + "one.pdf", f.WebUrl + "two.pdf" }, output_url = dir, suffix = "_signed",
                tokenPassword = TestEnv.Pin, targetToken = f.TargetToken, targetCert = f.TargetCert, disableTsa = true
            });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("File one.pdf successfully signed.", body);
            Assert.Contains("File two.pdf successfully signed.", body);
            AssertValidSignature(Path.Combine(dir, "one_signed.pdf"));
            AssertValidSignature(Path.Combine(dir, "two_signed.pdf"));
        }

        [Fact]
        public void Sign_UploadsToOutputUrl()
        {
            // The queue is drained first, so that the upload dequeued below is this request's.
            while (f.Uploads.TryDequeue(out _)) { }

            // The output URL is the listener's /upload path; Serve records a POST on any path.
            var (status, body) = Get(SignQuery("plain.pdf", f.WebUrl + "upload", f.TargetToken));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("File plain.pdf successfully signed. stored", body);
            Assert.True(f.Uploads.TryDequeue(out var upload));
            // The Filename sent is the input name, not the suffixed one.
            Assert.Equal("plain.pdf", upload.Filename);
            Assert.Equal("application/pdf", upload.ContentType);
            AssertValidSignature(upload.Body);
        }

        [Fact]
        public void Sign_UploadsMultipartToOutputUrl()
        {
            while (f.Uploads.TryDequeue(out _)) { }

            var (status, body) = Get(SignQuery("multi.pdf", f.WebUrl + "upload", f.TargetToken) + "&returnMultiPart=true&returnMultiPartFileAlias=document");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(f.Uploads.TryDequeue(out var upload));
            Assert.Equal("multi.pdf", upload.Filename);
            // The body is rebuilt as content with the recorded Content-Type, which carries the
            // multipart boundary, so it can be parsed; Single requires exactly one part.
            var content = new ByteArrayContent(upload.Body);
            content.Headers.TryAddWithoutValidation("Content-Type", upload.ContentType);
            var part = content.ReadAsMultipartAsync().Result.Contents.Single();
            // Content-Disposition values may be quoted, so the quotes are trimmed before
            // comparing.
            Assert.Equal("document", part.Headers.ContentDisposition.Name.Trim('"'));
            Assert.Equal("multi.pdf", part.Headers.ContentDisposition.FileName.Trim('"'));
            AssertValidSignature(part.ReadAsByteArrayAsync().Result);

            // Without an alias the part is named "file", as for GET signer/sign.
            (status, body) = Post("signFromBase64", new
            {
                input_base64 = Convert.ToBase64String(f.Pdf), input_filename = "multi64.pdf", output_url = f.WebUrl + "upload", returnMultiPart = true,
                tokenPassword = TestEnv.Pin, targetToken = f.TargetToken, targetCert = f.TargetCert, disableTsa = true
            });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(f.Uploads.TryDequeue(out upload));
            content = new ByteArrayContent(upload.Body);
            content.Headers.TryAddWithoutValidation("Content-Type", upload.ContentType);
            Assert.Equal("file", content.ReadAsMultipartAsync().Result.Contents.Single().Headers.ContentDisposition.Name.Trim('"'));
        }

        [Fact]
        public void SignFromBase64_InvalidFileName_Refused()
        {
            // A file name of ".." is refused with a 500 and this message.
            var (status, body) = Post("signFromBase64", new
            {
                input_base64 = Convert.ToBase64String(f.Pdf), input_filename = "..", output_url = TestEnv.NewTempDir(), suffix = "_signed",
                tokenPassword = TestEnv.Pin, targetToken = f.TargetToken, targetCert = f.TargetCert, disableTsa = true
            });

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("Invalid file name.", body);
        }

        [Fact]
        public void Sign_NoTokenAtIndex_NoCertificate()
        {
            // Token index 99 is beyond the listed tokens, so no certificate can be chosen.
            var (status, body) = Get(SignQuery("notoken.pdf", TestEnv.NewTempDir(), 99));

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("No certificate could be selected.", body);
        }

        // A failed request leaves its download in the inbox; the next request for the same file name must still work.
        [Fact]
        public void Sign_AfterFailedRequestForSameFile_Succeeds()
        {
            string dir = TestEnv.NewTempDir();
            // A GUID makes the name unused by other tests; the first request, with token 99, fails
            // and its result is ignored.
            string name = "again-" + Guid.NewGuid().ToString("N");
            Get(SignQuery(name + ".pdf", dir, 99));

            var (status, body) = Get(SignQuery(name + ".pdf", dir, f.TargetToken));

            Assert.Equal(HttpStatusCode.OK, status);
            AssertValidSignature(Path.Combine(dir, name + "_signed.pdf"));
        }

        [Fact]
        public void OpenSigner_StartsConfiguredProgram()
        {
            string dir = TestEnv.NewTempDir();
            string marker = Path.Combine(dir, "started");
            string program = Path.Combine(dir, "signer.sh");
            // The script only creates the marker file; chmod makes it executable.
            File.WriteAllText(program, "#!/bin/sh\ntouch '" + marker + "'\n");
            TestEnv.Run("chmod", "+x \"" + program + "\"");
            // The stored presentation program is replaced with the script.
            var paths = AccessPaths.Load();
            paths.SignerPresentation = program;
            paths.Save();

            SignerApplicationContext.OpenSigner(null, EventArgs.Empty);

            // The program starts on its own, so the marker is polled up to 50 times every 100 ms,
            // five seconds in all.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        // HTTPS as the stored setting asks, with the ports' certificate set up for HttpListener as the README says.
        [Fact]
        public void HttpsSetting_SignsOverHttps()
        {
            string dir = TestEnv.NewTempDir();
            TestEnv.Run("bash", "-c \"cd '" + dir + "' && makecert -r -n CN=127.0.0.1 -sv svc.pvk svc.cer && for p in 10016 10017 10018 10019 10020; do httpcfg -del -port $p; httpcfg -add -port $p -cert svc.cer -pvk svc.pvk; done\"");
            // The HTTPS setting is stored before this second context is created beside the
            // fixture's.
            new ServiceConfiguration { ServiceHTTPSMode = true }.Save();
            var context = UiThread.Run(() => new SignerApplicationContext());
            try
            {
                Assert.StartsWith("https://127.0.0.1:", context.Url);
                // The callback accepts the self-signed certificate.
                using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true }))
                    Assert.Equal(HttpStatusCode.OK, client.GetAsync(context.Url + "signer/sign?" + SignQuery("tls.pdf", dir, f.TargetToken)).Result.StatusCode);
                AssertValidSignature(Path.Combine(dir, "tls_signed.pdf"));
            }
            finally
            {
                // Ended in finally so the HTTPS server stops even when an assertion fails.
                ServiceFixture.Exit(context);
            }
        }

        [Fact]
        public void Exit_StopsServer()
        {
            // HTTP mode is stored again, since the HTTPS test leaves its setting saved.
            new ServiceConfiguration { ServiceHTTPSMode = false }.Save();
            var context = UiThread.Run(() => new SignerApplicationContext());
            // The fixture's server still holds its port, so the new context must run at another
            // address.
            Assert.NotEqual(f.Context.Url, context.Url);
            // An unknown route answers 404, which shows that the new server is up.
            Assert.Equal(HttpStatusCode.NotFound, f.Client.GetAsync(context.Url + "nothing/here").Result.StatusCode);

            ServiceFixture.Exit(context);

            // After Exit the connection fails; Result wraps the error in an AggregateException,
            // hence ThrowsAny.
            Assert.ThrowsAny<Exception>(() => f.Client.GetAsync(context.Url + "nothing/here").Result);
        }
    }
}
