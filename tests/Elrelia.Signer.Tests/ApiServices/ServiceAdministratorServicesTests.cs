/*
 * Exercises the administrator's verify, hash, report, mail, service, password and transfer
 * operations against real files and local servers. The constructor resolves a fresh administrator
 * and loads the configuration. SignFiles signs a PDF and a text file with Core's SignWorker
 * directly and deletes the unsigned sources. Results are checked by SuccessState (0 on success, 1
 * with warnings, 2 on failure, as the tests expect) and by numeric codes. CRL, OCSP and TSA checks
 * use StandInServers, mail uses SmtpSink, and transfers use FileServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Unity;
using Xunit;

namespace Elrelia.Signer.Tests.ApiServices
{
    // Verify, hash, reports and report mail, service, password, file transfer and access paths, through the
    // IServiceAdministrator that Unity resolves with APIUnityExtension. Files are signed with TestEnv.SignerP12.
    public class ServiceAdministratorServicesTests
    {
        private readonly IServiceAdministrator admin;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string dir = TestEnv.NewTempDir();

        public ServiceAdministratorServicesTests()
        {
            var container = new UnityContainer();
            container.AddNewExtension<APIUnityExtension>();
            admin = container.Resolve<IServiceAdministrator>();
            // As at program start, loading the configuration makes the data folder the logs are kept in.
            admin.LoadConfiguration();
        }

        // tsa: the TSA stand-in of StandInServers time-stamps the signatures.
        private static Configuration SignConfiguration(bool tsa = false)
        {
            var config = Configuration.Load();
            config.Tsa.Active = tsa;
            // The URL is set even when the TSA is off, so passing tsa needs no other change. 18082
            // is also TsaServer's default port.
            config.Tsa.Url = "http://127.0.0.1:18082/";
            config.CheckCrl = false;
            config.CheckOcsp = false;
            return config;
        }

        /// <summary>
        /// Starts from the stored configuration and changes only the two revocation checks, without
        /// saving them.
        /// </summary>
        private ConfigurationDTO Checks(bool crl, bool ocsp)
        {
            var config = admin.LoadConfiguration();
            config.CheckCrl = crl;
            config.CheckOcsp = ocsp;
            return config;
        }

        // Signs a PDF (embedded signature) and a text file (beside it a detached .p7s) into dir.
        private (string pdf, string text) SignFiles(string p12 = null, bool tsa = false)
        {
            // The p12 chooses the signing certificate, e.g. revoked.p12 for the revocation test.
            var cert = new CertificateFile(p12 ?? TestEnv.SignerP12, TestEnv.Pin);
            string pdf = Path.Combine(dir, "doc_signed.pdf"), text = Path.Combine(dir, "note_signed.txt");
            string textSource = Path.Combine(dir, "note.txt");
            File.WriteAllText(textSource, "Elrelia note " + Guid.NewGuid());
            // Signed with warnings only (CRL and OCSP off).
            Assert.Equal(1, new SignWorker().Sign(TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")), pdf, cert, SignConfiguration(tsa)).Result.SuccessState);
            Assert.Equal(1, new SignWorker().Sign(textSource, text, cert, SignConfiguration(tsa)).Result.SuccessState);
            // Deleting the unsigned sources leaves only the signed outputs and the .p7s in dir, so
            // a verify of the whole folder meets only signed files.
            File.Delete(Path.Combine(dir, "doc.pdf"));
            File.Delete(textSource);
            return (pdf, text);
        }

        /// <summary>
        /// Without a configuration, CRL and OCSP are off. certificate, when given, is the
        /// certificate file the signature is checked against.
        /// </summary>
        private ResultDTO Verify(string file, ConfigurationDTO config = null, string certificate = null) =>
            admin.Verify(file, config ?? Checks(false, false), certificate).Result;

        [Fact]
        public void VerifyAcceptsSignedPdfDetachedSignatureAndFolder()
        {
            var (pdf, text) = SignFiles();
            string caCert = Path.Combine(TestEnv.Dir, "ca.crt");

            // The signed PDF, the signed text, its .p7s and the whole folder must each verify
            // against ca.crt and name the signer.
            foreach (var file in new[] { pdf, text, Path.ChangeExtension(text, ".p7s"), dir })
            {
                var result = Verify(file, certificate: caCert);
                Assert.True(result.SuccessState == 0, file + ": " + result.Message);
                Assert.Contains("Test Signer", result.Message);
            }
        }

        [Fact]
        public void VerifyReportsMissingSignatureTamperingAndOtherCertificate()
        {
            var (pdf, text) = SignFiles();
            // Checked against other.crt the signed PDF gives 90003. An unsigned PDF or text file
            // gives 90001, and a missing file gives 80001.
            Assert.Equal(90003, Verify(pdf, certificate: Path.Combine(TestEnv.Dir, "other.crt")).Code);

            Assert.Equal(90001, Verify(TestEnv.MakePdf(Path.Combine(dir, "plain.pdf"))).Code);
            File.WriteAllText(Path.Combine(dir, "loose.txt"), "no signature");
            Assert.Equal(90001, Verify(Path.Combine(dir, "loose.txt")).Code);
            Assert.Equal(80001, Verify(Path.Combine(dir, "missing.pdf")).Code);

            // One signed byte of the PDF changed (in its Producer entry), and the signed text changed.
            byte[] bytes = File.ReadAllBytes(pdf);
            // Decoding as ASCII keeps one character per byte, so the index is a byte offset. +10
            // skips the ten characters of /Producer( to the first byte of the value. Flipping its
            // low bit changes a signed byte without moving any offset.
            bytes[Encoding.ASCII.GetString(bytes).IndexOf("/Producer(") + 10] ^= 0x01;
            File.WriteAllBytes(pdf, bytes);
            var tampered = Verify(pdf);
            // The tampered PDF fails with 90002, not with the missing-signature code.
            Assert.Equal((2, 90002), (tampered.SuccessState, tampered.Code));
            // Appending to the signed text breaks the digest that the .p7s holds.
            File.AppendAllText(text, "!");
            Assert.Equal(90002, Verify(text).Code);
        }

        [Fact]
        public void VerifyChecksCrlAndOcspAsConfigured()
        {
            using (new StandInServers())
            {
                // The revoked certificate signs without trouble because CRL and OCSP are off while
                // signing. The checks are turned on only when verifying.
                var (pdf, text) = SignFiles(Path.Combine(TestEnv.Dir, "revoked.p12"));
                // With only CRL on, the result is 99001 alone. With both on, 99001 and 99002
                // appear, so each code belongs to one check.
                Assert.Equal(new[] { 99001 }, Verify(pdf, Checks(true, false)).Codes);
                Assert.Equal(new[] { 99001, 99002 }, Verify(text, Checks(true, true)).Codes);

                // With the same servers running, the good signer passes both checks.
                var (goodPdf, _) = SignFiles();
                var good = Verify(goodPdf, Checks(true, true));
                Assert.True(good.SuccessState == 0, string.Join(",", good.Codes) + good.Message);
            }
        }

        [Fact]
        public void VerifyChecksTheTimestampImprint()
        {
            using (new StandInServers())
            {
                var (pdf, text) = SignFiles(tsa: true);
                foreach (var file in new[] { pdf, text })
                {
                    var result = Verify(file);
                    Assert.True(result.SuccessState == 0, file + ": " + string.Join(",", result.Codes) + result.Message);
                }

                // One hex digit of the token's imprint (the SHA-256 of the signature value) changed; the signed bytes stay.
                byte[] contents;
                using (var reader = new PdfReader(pdf))
                    contents = reader.AcroFields.GetSignatureDictionary(reader.AcroFields.GetSignatureNames().Single()).GetAsString(PdfName.Contents).GetOriginalBytes();
                string imprint = BitConverter.ToString(DigestUtilities.CalculateDigest("SHA-256", new CmsSignedData(contents).GetSignerInfos().GetSigners().Single().GetSignature())).Replace("-", "");
                byte[] bytes = File.ReadAllBytes(pdf);
                // Contents is written into the PDF as hex, so the imprint inside the token appears
                // there as this hex string. Case is ignored because the file's hex case may
                // differ.
                int at = Encoding.ASCII.GetString(bytes).IndexOf(imprint, StringComparison.OrdinalIgnoreCase);
                Assert.True(at > 0);
                // Setting the digit to a different one changes one imprint byte. The document
                // digest does not cover Contents and still matches, so only the timestamp check
                // fails, with 99003.
                bytes[at] = (byte)(bytes[at] == '0' ? '1' : '0');
                File.WriteAllBytes(pdf, bytes);
                var mismatch = Verify(pdf);
                Assert.Equal(2, mismatch.SuccessState);
                Assert.Equal(new[] { 99003 }, mismatch.Codes);
            }
        }

        [Fact]
        public void HashOfFileAndFolder()
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "");
            string a = Path.Combine(dir, "a.txt");

            Assert.False(admin.IsDirectory(a));
            // SHA-1 is the default here, and this is the SHA-1 of abc.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", admin.GetHashForSource(a)[a]);
            Assert.True(admin.IsDirectory(dir));
            // For a folder there is one hash per file, keyed by full path. The two values are
            // SHA-256 of abc and of the empty file.
            var hashes = admin.GetHashForSource(dir, API.DataTransferObjects.HashAlgorithm.SHA256);
            Assert.Equal(2, hashes.Count);
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hashes[a]);
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", hashes[Path.Combine(dir, "b.txt")]);
        }

        [Fact]
        public void ReportsOfASignAreFilteredExpandedAndRefreshed()
        {
            var output = new List<string>();
            int refreshed = 0;
            admin.RegisterEventOutput(output.Add);
            SignFiles();
            Assert.Contains(output, x => x.StartsWith("Firmando il file"));

            // The callback passed here is what the later failed sign must call, counted in
            // refreshed.
            var signReports = admin.GetFilteredReports(false, false, false, false, true, () => refreshed++);
            var report = signReports.Last();
            Assert.Contains("Firmando il file", report.Contents);
            var expanded = admin.GetExpandedReportFor(report);
            Assert.NotEmpty(expanded.Children);

            // A child group is labelled with its own name.
            string outer = "outer " + Guid.NewGuid();
            TreeLogger.Instance.BeginReportGroup(outer);
            TreeLogger.Instance.BeginReportGroup("inner group");
            // Only the outer group is finalized. The expanded outer report must hold the inner
            // group as its only child that has children.
            TreeLogger.Instance.FinalizeReportGroup(outer);
            var group = admin.GetExpandedReportFor(admin.GetFilteredReports(true, true, true, true).Single(x => x.Contents == outer));
            Assert.Equal("inner group", group.Children.Single(x => x.Children != null).Contents);

            // A failed sign files a header raised to the error level; a warning has its own level.
            string missing = Path.Combine(dir, "missing-" + Guid.NewGuid() + ".pdf");
            // A missing source makes the sign fail. Wait blocks until it ends, so the refresh and
            // the new report are in place before the checks.
            new SignWorker().Sign(missing, missing + ".out", new CertificateFile(TestEnv.SignerP12, TestEnv.Pin), SignConfiguration()).Wait();
            Assert.True(refreshed > 0);
            Assert.Equal(3, admin.GetFilteredReports().Last().LogLevel);
            string warning = "warning " + Guid.NewGuid();
            TreeLogger.Instance.ReportWarning(warning);
            // The two calls differ in the second and third flags, and the warning appears only in
            // the first.
            Assert.Contains(admin.GetFilteredReports(true, false, true), x => x.Contents == warning);
            Assert.DoesNotContain(admin.GetFilteredReports(true, true, false, true), x => x.Contents == warning);
        }

        [Fact]
        public void ReportAndApplicationLogMailsReachTheSmtpServer()
        {
            // The application log is the file the ApplicationLog logger writes (log4net).
            var repository = LogManager.GetLogger("ApplicationLog").Logger.Repository;
            // A file appender on the ApplicationLog repository gives the application log a file,
            // app.log, whose name the mails are then checked for.
            var appender = new FileAppender { File = Path.Combine(dir, "app.log"), Layout = new PatternLayout("%message%newline") };
            appender.ActivateOptions();
            BasicConfigurator.Configure(repository, appender);
            try
            {
            using (var sink = new SmtpSink())
                {
                    // A short unique text singles out this report among those that other tests
                    // left.
                    string contents = "mail " + Guid.NewGuid().ToString("N").Substring(0, 8);
                    TreeLogger.Instance.ReportException(contents);
                    var report = admin.GetFilteredReports().Single(x => x.Contents == contents);
                    // The extra field shows up in the mail as Name: Tester.
                    admin.SendReport("9.9", report, false, null, new Dictionary<string, string> { { "Name", "Tester" } });

                    string attachment = Path.Combine(dir, "extra.txt");
                    File.WriteAllText(attachment, "extra");
                    // This mail carries the extra file and the application log, the log attached
                    // as Attachment_app.log.
                    admin.SendApplicationLog("9.9", new[] { attachment });

                    // Each send returns only after the sink has stored its mail, so the list holds
                    // both mails in send order.
                    Assert.Equal(2, sink.Mails.Count);
                    Assert.Contains("Name: Tester", sink.Mails[0]);
                    Assert.Contains(contents, sink.Mails[0]);
                    Assert.Contains("ReportLog_", sink.Mails[0]);
                    Assert.DoesNotContain("app.log", sink.Mails[0]);
                    Assert.Contains("extra.txt", sink.Mails[1]);
                    Assert.Contains("Attachment_app.log", sink.Mails[1]);
                }
            }
            finally
            {
                // Resets the repository so the file appender does not outlive this test.
                repository.ResetConfiguration();
            }
        }

        [Fact]
        public void ServiceConfigurationActiveUrlAndAccessPaths()
        {
            // HTTPS is off, so the active URL must be plain http.
            admin.ApplyServiceConfiguration(new NetServiceDTO { AllowServices = true, ServiceHTTPSMode = false });
            var stored = admin.GetServiceConfiguration();
            Assert.True(stored.AllowServices && !stored.ServiceHTTPSMode);

            string url = admin.GetActiveServiceUrl().Result;
            int port = new Uri(url).Port;
            Assert.Equal("http://127.0.0.1:" + port + "/", url);
            // The port lies between 10011 and 10022. Holding it with another listener makes the
            // next call choose a different one.
            Assert.InRange(port, 10011, 10022);
            // A port taken by another listener is skipped.
            var taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            try { Assert.NotEqual(port, new Uri(admin.GetActiveServiceUrl().Result).Port); }
            finally { taken.Stop(); }
            // With services disallowed, no URL is given.
            Assert.Null(admin.GetActiveServiceUrl(new NetServiceDTO { AllowServices = false }).Result);

            admin.SetApplicationDirectory(Path.Combine(dir, "app"));
            admin.SetServiceDirectory(Path.Combine(dir, "service"));
            // The directories are read back from AccessPaths storage, not from the administrator.
            var paths = AccessPaths.Load();
            Assert.Equal((Path.Combine(dir, "app"), Path.Combine(dir, "service")), (paths.SignerPresentation, paths.SignerService));
        }

        [Fact]
        public void PasswordRegisterThenLogin()
        {
            Assert.True(admin.Register("first secret"));
            Assert.True(admin.CheckHasBeenRegistered());
            // Registering again replaces the password: the new one logs in and the old one no
            // longer does.
            Assert.True(admin.Register("second secret"));
            Assert.True(admin.Login("second secret"));
            Assert.False(admin.Login("first secret"));

            // The password is stored salted, not as its bare SHA-256; a file of that older form is still read.
            string file = Constants.APP_DATA_PATH + "security-file";
            // Lower-case hex of the SHA-256 of the UTF-8 password, which must not appear in the
            // stored file.
            string sha256 = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("second secret")).Select(x => x.ToString("x2")));
            Assert.DoesNotContain(sha256, File.ReadAllText(file));
            // A file in the older form, written by hand, must still accept the right password and
            // reject another.
            File.WriteAllText(file, "<SecurityConfiguration><Password>" + sha256 + "</Password></SecurityConfiguration>");
            Assert.True(admin.Login("second secret"));
            Assert.False(admin.Login("first secret"));
        }

        [Fact]
        public void FileTransferDownloadsChecksAndUploads()
        {
            using (var server = new FileServer())
            {
                // Files is keyed by absolute path, so this file is served at in/doc.pdf under the
                // server URL.
                server.Files["/in/doc.pdf"] = Encoding.ASCII.GetBytes("%PDF-remote");
                string local = admin.DownloadFile(server.Url + "in/doc.pdf", "doc.pdf");
                Assert.Equal("%PDF-remote", File.ReadAllText(local));
                // A second download with the same name goes to a different local path instead of
                // overwriting the first.
                Assert.NotEqual(local, admin.DownloadFile(server.Url + "in/doc.pdf", "doc.pdf"));
                Assert.True(admin.CheckRemoteFile(server.Url + "in/doc.pdf"));
                // A served path answers 200 and an unknown one answers 404, which gives true and
                // false.
                Assert.False(admin.CheckRemoteFile(server.Url + "in/none.pdf"));

                string outbox = admin.GetOutboxPath("out.pdf");
                File.WriteAllText(outbox, "%PDF-signed");
                var uploaded = admin.UploadFile(outbox, server.Url + "out").Result;
                Assert.Equal((0, "Ok"), (uploaded.SuccessState, uploaded.Message));
                // The upload is a POST to the given URL with the file name added as a Filename
                // query parameter, as the stored key shows.
                Assert.Equal("%PDF-signed", Encoding.ASCII.GetString(server.Uploads["/out?Filename=out.pdf"]));

                File.WriteAllText(outbox, "%PDF-signed");
                var failed = admin.UploadFile(outbox, server.Url + "fail").Result;
                // /fail answers 500, which the upload reports as code 80003 with state 2.
                Assert.Equal((80003, 2), (failed.Code, failed.SuccessState));
            }
        }
    }
}
