/*
 * Each test resolves a fresh administrator from a Unity container, then changes stored
 * configuration, selects a certificate or signs, and checks the effect through a second
 * administrator, the stored data or the signed output. Signing tests first store a configuration
 * that uses the SoftHSM providers with TSA, CRL and OCSP off, so the sign needs none of those
 * servers. Store tests add PKCS#12 files to the user's My store and answer the certificate picker
 * through a timer on the UI thread. Signed PDFs are checked with iTextSharp and detached .p7s
 * files with BouncyCastle CMS, both against the selected certificate's serial number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.API.Utils;
using Elrelia.Signer.Core;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Unity;
using Xunit;

namespace Elrelia.Signer.Tests.Api
{
    // Each test goes through the IServiceAdministrator that Unity resolves with APIUnityExtension, as 004's Bootstrapper does.
    public class ServiceAdministratorTests
    {
        /// <summary>
        /// Each call builds a separate container, so an administrator made later sees only what an
        /// earlier one saved, not anything it holds in memory.
        /// </summary>
        private static IServiceAdministrator NewAdministrator()
        {
            var container = new UnityContainer();
            container.AddNewExtension<APIUnityExtension>();
            return container.Resolve<IServiceAdministrator>();
        }

        // The stored configuration on the SoftHSM providers, TSA, CRL and OCSP off.
        private static ConfigurationDTO SoftHsmConfiguration(IServiceAdministrator admin)
        {
            // The settings are written and saved through Core's Configuration before the
            // administrator loads them, so the returned DTO reflects what was stored.
            var config = Configuration.Load();
            TestEnv.UseSoftHsmProviders(config);
            config.Tsa.Active = false;
            config.CheckCrl = false;
            config.CheckOcsp = false;
            config.Save();
            return admin.LoadConfiguration();
        }

        [Fact]
        public void SignatureConfigurationSavesReloadsAndRestores()
        {
            var admin = NewAdministrator();
            var config = admin.LoadConfiguration();
            // These values all differ from the defaults checked after RestoreConfiguration (level
            // 0, no AcroField), so a save that did not persist would show.
            config.RestrictionLevel = 2;
            config.AcroField = "Signature1";
            config.Appareance.Landscape = true;
            config.Appareance.SeletedSignTemplate = "Firma";
            // One template with some keys set and others left unset, so the reload can check that
            // both kinds survive.
            config.SignTemplates = new List<SignTemplateDTO> { new SignTemplateDTO { Name = "Firma", IdTemplate = 2, WatermarkFrom = "logo.png",
                Subject = new SignTemplateKeysDTO { CommonName = true, Organization = true }, SubjectAlternativeNames = new SignTemplateKeysDTO { SerialNumber = true } } };
            admin.SaveConfiguration(config);

            // Read back through a new administrator, so the values must come from storage.
            var reloaded = NewAdministrator().LoadConfiguration();
            Assert.Equal(2, reloaded.RestrictionLevel);
            Assert.Equal("Signature1", reloaded.AcroField);
            Assert.True(reloaded.Appareance.Landscape);
            Assert.Equal("Firma", reloaded.Appareance.SeletedSignTemplate);
            var template = Assert.Single(reloaded.SignTemplates);
            Assert.Equal(("Firma", 2, "logo.png"), (template.Name, template.IdTemplate, template.WatermarkFrom));
            Assert.True(template.Subject.CommonName && template.Subject.Organization && !template.Subject.SerialNumber);
            Assert.True(template.SubjectAlternativeNames.SerialNumber);
            // NetHelper reads the same stored configuration, so the saved AcroField shows there as
            // well.
            Assert.Equal("Signature1", NetHelper.GetConfiguration().AcroField);

            // RestoreConfiguration returns the defaults and also stores them, as the
            // LoadConfiguration that follows shows.
            var restored = admin.RestoreConfiguration();
            Assert.Equal(0, restored.RestrictionLevel);
            Assert.Null(restored.AcroField);
            Assert.Equal("_signed", restored.Suffix);
            Assert.Null(admin.LoadConfiguration().AcroField);

            // The levels are indexed 0 to 3, so the restored default level 0 is the no-changes
            // certification.
            Assert.Equal(new[] { "CERTIFIED_NO_CHANGES_ALLOWED", "CERTIFIED_FORM_FILLING", "CERTIFIED_FORM_FILLING_AND_ANNOTATIONS", "NOT_CERTIFIED" },
                Enumerable.Range(0, 4).Select(level => admin.GetRestrictionLevels()[level]));
        }

        [Fact]
        public void EnrollConfigurationAndCertificateData()
        {
            var admin = NewAdministrator();
            var config = admin.LoadEnrollConfiguration();
            // Flipping the stored value guarantees the saved value differs from it, whatever it
            // was before.
            config.HttpsMode = !config.HttpsMode;
            config.Proxy.ProxyURL = "http://127.0.0.1:3128";
            admin.SaveEnrollConfiguration(config);
            var reloaded = NewAdministrator().LoadEnrollConfiguration();
            Assert.Equal((config.HttpsMode, "http://127.0.0.1:3128"), (reloaded.HttpsMode, reloaded.Proxy.ProxyURL));
            // Restoring clears the proxy URL and stores the cleared value, which the fresh load
            // then confirms.
            Assert.Null(admin.RestoreEnrollConfiguration().Proxy.ProxyURL);
            Assert.Null(NewAdministrator().LoadEnrollConfiguration().Proxy.ProxyURL);

            // 004 keeps the issued certificates in a Certificates subfolder of the application data.
            string file = Path.Combine("Certificates", "enroll-" + Guid.NewGuid().ToString("N"));
            // An arbitrary Base64 value under a random file name, so runs do not read each other's
            // data; it must come back unchanged.
            admin.SaveEnrollCertificateData("TUlJQ2VydA==", file);
            Assert.Equal("TUlJQ2VydA==", admin.LoadEnrollCertificateData(file));
            // After clearing, a load gives null, not an empty string or an exception.
            admin.ClearEnrollCertificateData(file);
            Assert.Null(admin.LoadEnrollCertificateData(file));
        }

        [Fact]
        public async Task TokenCertificateSignsPdfAndTextFiles()
        {
            var admin = NewAdministrator();
            // The SoftHSM configuration must be stored first, or ListTokens would not see the test
            // token.
            var config = SoftHsmConfiguration(admin);

            // ListTokens maps serial to label. Single fails unless exactly one token label starts
            // with ElreliaTest.
            string serial = admin.ListTokens(config).Single(x => x.Value.StartsWith("ElreliaTest")).Key;
            // The detailed list is keyed by the same serial and records the PKCS#11 library the
            // token was found in.
            var detail = admin.ListDetailedTokens(config)[serial];
            Assert.Equal((serial, TestEnv.SoftHsmLibrary), (detail.ID, detail.LibraryPath));
            var certificates = admin.ListCertificatesInToken(serial, TestEnv.Pin, config);
            // Sorting the names makes the check independent of the order the token lists its two
            // certificates in.
            Assert.Equal(new[] { "Other Signer", "Test Signer" }, certificates.Select(x => x.Name).OrderBy(x => x));

            admin.SelectCertificateInToken(certificates.Single(x => x.Name == "Test Signer"));
            // The selection is processed before anything reads it back as the selected
            // certificate.
            admin.ProcessCertificate();
            var selected = Assert.IsType<TokenCertificateDTO>(admin.GetSelectedCertificate());
            Assert.Contains("Test Signer", selected.SubjectDN);
            // The title built with argument 2 carries the signer's name.
            Assert.Contains("Test Signer", admin.GetSignatureTitle(2));
            using (var stamp = admin.GetSignatureStamp(config))
                Assert.True(stamp.Width > 0 && stamp.Height > 0);

            string dir = TestEnv.NewTempDir();
            string pdf = TestEnv.MakePdf(Path.Combine(dir, "doc.pdf"));
            string text = Path.Combine(dir, "note.txt");
            File.WriteAllText(text, "Elrelia test note");

            // A single sign may end with warnings, so only Failure is ruled out.
            var result = await admin.Sign(pdf, Path.Combine(dir, "single.pdf"), config);
            Assert.NotEqual((int)ResultDTO.ResultStates.Failure, result.SuccessState);
            AssertPdfSignedBy(Path.Combine(dir, "single.pdf"), selected.SerialNumber);

            string outDir = Path.Combine(dir, "out");
            // The outputs get the _signed suffix in outDir. The PDF keeps its extension, while the
            // text file gets a detached .p7s, as the paths checked below show.
            var results = await admin.SignMultiple(new List<string> { pdf, text }, outDir, config);
            Assert.All(results, x => Assert.Equal((int)ResultDTO.ResultStates.Success, x.SuccessState));
            AssertPdfSignedBy(Path.Combine(outDir, "doc_signed.pdf"), selected.SerialNumber);
            // The .p7s is detached, so the original text bytes are passed as the signed content
            // for CMS to check the digest against.
            var cms = new CmsSignedData(new CmsProcessableByteArray(File.ReadAllBytes(text)), File.ReadAllBytes(Path.Combine(outDir, "note_signed.p7s")));
            var signer = cms.GetSignerInfos().GetSigners().Single();
            // The signer is identified by issuer and serial, and the serial must be the selected
            // certificate's.
            Assert.Equal(selected.SerialNumber, signer.SignerID.SerialNumber.LongValue);
            // This checks the signature value with the public key of signer.crt from the test
            // folder.
            Assert.True(signer.Verify(new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(TestEnv.Dir, "signer.crt")))));
        }

        private static void AssertPdfSignedBy(string path, long serialNumber)
        {
            // Single fails unless the PDF has exactly one signature. Its PKCS#7 is verified
            // against the signed bytes, and the signing certificate must have the expected serial.
            var fields = new PdfReader(path).AcroFields;
            var pkcs7 = fields.VerifySignature(fields.GetSignatureNames().Single());
            Assert.True(pkcs7.Verify());
            Assert.Equal(serialNumber, pkcs7.SigningCertificate.SerialNumber.LongValue);
        }

        [Fact]
        public void RootIsInstalledAndStoreCertificateIsPickedOrCancelled()
        {
            // Two store certificates with their keys, so the picker asks; the test answers it as a user would.
            foreach (string p12 in new[] { TestEnv.SignerP12, Path.Combine(TestEnv.Dir, "other.p12") })
            {
                // The certificate is added first and then its private key is imported, both with
                // the test PIN, so the store entry can sign.
                TestEnv.Run("certmgr", "-add -c -p " + TestEnv.Pin + " My \"" + p12 + "\"");
                TestEnv.Run("certmgr", "-importKey -c -p " + TestEnv.Pin + " My \"" + p12 + "\"");
            }
            var admin = NewAdministrator();
            admin.LoadConfiguration(); // as the application does on start
            // After LoadConfiguration the test root must be in the user's Root store, matched by
            // its exact subject string.
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadOnly);
            Assert.Contains(root.Certificates.Cast<X509Certificate2>(), x => x.Subject == "CN=Elrelia Root CA, O=Elrelia, C=AR");

            // The picker answer picks the entry starting with Test Signer and accepts it, making
            // that store certificate the selection.
            Answering(form =>
            {
                var list = form.Controls.OfType<ListBox>().Single();
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith("Test Signer"));
                form.AcceptButton.PerformClick();
            }, admin.SelectCertificateInStore);
            var selected = Assert.IsType<StoreCertificateDTO>(admin.GetSelectedCertificate());
            Assert.Contains("CN=Test Signer", selected.SubjectDN);

            // A selection existed before this call, so a null result shows that cancelling clears
            // it rather than keeping the old one.
            Answering(form => form.CancelButton.PerformClick(), admin.SelectCertificateInStore);
            Assert.Null(admin.GetSelectedCertificate());
        }

        // Calls select on the UI thread with a timer that, once the picker shows, answers it on the dialog's own message loop.
        private static void Answering(Action<Form> answer, Action select) => UiThread.Run(() =>
        {
            // A WinForms timer ticks on the UI thread's message loop, which the modal picker keeps
            // pumping while select blocks, so the tick can find the dialog and answer it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The picker is found by its title among visible modal forms. Until it shows,
                    // each tick returns and the timer polls again every 200 ms.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Modal && x.Text == "Seleccione certificado");
                    if (form == null)
                        return;
                    // The timer stops before answering, so a later tick cannot answer the same
                    // form a second time.
                    timer.Stop();
                    try { answer(form); }
                    catch { form.Close(); } // a failed answer closes the picker: the test then fails on its result, never hangs
                };
                timer.Start();
                // select blocks inside the modal dialog until the answer closes it. Only then is
                // the timer disposed.
                select();
            }
        });

        [Fact]
        public void PagePreviewSizeAndPaths()
        {
            var admin = NewAdministrator();
            string dir = TestEnv.NewTempDir();
            string pdf = TestEnv.MakePdf(Path.Combine(dir, "doc.pdf"));

            var size = admin.GetPageSize(pdf);
            // 595 by 842 points is A4. The sizes are rounded before comparing.
            Assert.Equal((595, 842), ((int)Math.Round(size.Item1), (int)Math.Round(size.Item2)));
            // GetPagePreview returns a path. FF D8 is the JPEG start-of-image marker.
            byte[] jpeg = File.ReadAllBytes(admin.GetPagePreview(pdf, 1));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));

            // The suffix goes before the extension, so doc.pdf gives doc_signed.pdf beside it, or
            // inside a signed subfolder with the directory variant.
            Assert.Equal(Path.Combine(dir, "doc_signed.pdf"), admin.GetPrependedFilePath(pdf, "_signed"));
            Assert.Equal(Path.Combine(dir, "signed", "doc_signed.pdf"), admin.GetPrependedDirectoryPath(pdf, "signed", "_signed"));
            // The name comes from the URL path, and the query is dropped.
            Assert.Equal("report.pdf", admin.GetValidFileName("http://127.0.0.1:18080/files/report.pdf?id=3"));
        }
    }
}
