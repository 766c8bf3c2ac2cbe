/*
 * Signs PDFs and other files through SignWorker with a PKCS#12 certificate, taken either from the
 * file or from the current user's store, and checks each output with separate tools: iTextSharp
 * and the external pdfsig for PDFs, and BouncyCastle CMS for the detached .p7s written beside
 * other files. The constructor loads the stored configuration and turns off TSA, CRL and OCSP.
 * xUnit builds a new instance for each test, so a test's changes to config stay within that test
 * unless it saves them. Further tests cover the TreeLogger node tree that a sign fills, its JSON
 * save and load, and the watermark stamps drawn by ImageGenerationHelper.DrawSignature.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Core.Utils.CRLogger.Models;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Elrelia.Signer.Tests.CoreLibrary
{
    // SignWorker.Sign / SignMultiple with PKCS#12 file and store certificates; TSA, CRL and OCSP off.
    public class SignWorkerTests
    {
        private readonly Configuration config;
        /// <summary>
        /// Evaluated once per test instance, so each test gets its own folder.
        /// </summary>
        private readonly string dir = TestEnv.NewTempDir();

        public SignWorkerTests()
        {
            config = Configuration.Load();
            config.Tsa.Active = false;
            config.CheckCrl = false;
            config.CheckOcsp = false;
            // A visible appearance is what lets AssertPdfSignedWithStamp find a widget with an
            // image; tests that need another restriction level set it themselves.
            config.Appareance.Visible = true;
            config.RestrictionLevel = 3;
        }

        private static Certificate FileCert() => new CertificateFile(TestEnv.SignerP12, TestEnv.Pin);

        private static Org.BouncyCastle.X509.X509Certificate SignerCert()
        {
            // Reads the expected signer certificate straight from the PKCS#12 file with
            // BouncyCastle, apart from the code under test; the first alias holding a key entry is
            // used.
            var store = new Pkcs12StoreBuilder().Build();
            using (var stream = File.OpenRead(TestEnv.SignerP12))
                store.Load(stream, TestEnv.Pin.ToCharArray());
            return store.GetCertificate(store.Aliases.First(store.IsKeyEntry)).Certificate;
        }

        /// <summary>
        /// Blocking on Result makes the test wait for the asynchronous sign, and a fault inside it
        /// surfaces as an AggregateException.
        /// </summary>
        private Result Sign(string input, string output, Certificate cert) => new SignWorker().Sign(input, output, cert, config).Result;

        private string Text(string name)
        {
            string path = Path.Combine(dir, name);
            // Putting the name in the content gives every text file different bytes to sign.
            File.WriteAllText(path, "text to sign " + name);
            return path;
        }

        private static void AssertPdfSignedWithStamp(string pdf)
        {
            using (var reader = new PdfReader(pdf))
            {
                // Single() also requires the PDF to hold exactly one signature.
                string name = reader.AcroFields.GetSignatureNames().Single();
                var pkcs7 = reader.AcroFields.VerifySignature(name);
                Assert.True(pkcs7.Verify());
                Assert.Equal(SignerCert(), pkcs7.SigningCertificate);
                // The visible stamp: a widget with a real box whose appearance draws the stamp image.
                var widget = reader.AcroFields.GetFieldItem(name).GetWidget(0);
                var rect = widget.GetAsArray(PdfName.Rect);
                // Rect is [llx, lly, urx, ury], so element 2 minus element 0 is the width; more
                // than 10 points rules out the empty box of an invisible signature.
                Assert.True(rect.GetAsNumber(2).FloatValue - rect.GetAsNumber(0).FloatValue > 10);
                // /AP /N is the normal appearance stream, and it may be an indirect reference, so
                // GetPdfObject resolves it first.
                var normal = (PdfDictionary)PdfReader.GetPdfObject(widget.GetAsDict(PdfName.Ap).Get(PdfName.N));
                Assert.True(HasImage(normal.GetAsDict(PdfName.Resources)));
            }
            // pdfsig checks the same file with a second implementation; the path is quoted so
            // spaces in the temporary folder do not split it.
            Assert.Contains("Signature is Valid.", TestEnv.Run("pdfsig", "\"" + pdf + "\""));
        }

        private static bool HasImage(PdfDictionary resources)
        {
            // Returns false when the resources or their XObject dictionary are missing; otherwise
            // it looks for an Image XObject, descending into the resources of nested form
            // XObjects, because the stamp image can sit inside a form.
            var xobjects = resources?.GetAsDict(PdfName.Xobject);
            return xobjects != null && xobjects.Keys.Select(k => (PdfDictionary)PdfReader.GetPdfObject(xobjects.Get(k)))
                .Any(x => PdfName.Image.Equals(x.GetAsName(PdfName.Subtype)) || HasImage(x.GetAsDict(PdfName.Resources)));
        }

        private static void AssertDetachedSigned(string input, string output)
        {
            byte[] data = File.ReadAllBytes(input);
            // A detached sign leaves the output equal to the input byte for byte and puts the
            // signature beside it: note_signed.txt gets note_signed.p7s.
            Assert.Equal(data, File.ReadAllBytes(output));
            // The .p7s does not carry the content, so CmsSignedData is built with the original
            // bytes; exactly one signer must verify against the certificate read from the file.
            var cms = new CmsSignedData(new CmsProcessableByteArray(data), File.ReadAllBytes(Path.ChangeExtension(output, ".p7s")));
            Assert.True(cms.GetSignerInfos().GetSigners().Single().Verify(SignerCert()));
        }

        [Fact]
        public void SignsPdfWithFileCertificate()
        {
            // Nothing here creates the "out" subfolder, so making it is left to Sign.
            string output = Path.Combine(dir, "out", "doc_signed.pdf");
            Result result = Sign(TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")), output, FileCert());
            // Only RESULT_FAIL is rejected, so any other success state passes.
            Assert.NotEqual(Result.RESULT_FAIL, result.SuccessState);
            AssertPdfSignedWithStamp(output);
        }

        [Fact]
        public void SignsPdfWithStoreCertificate()
        {
            // PersistKeySet keeps the private key with the certificate once it is added to the
            // store, and Exportable lets its key be exported.
            var cert = new X509Certificate2(TestEnv.SignerP12, TestEnv.Pin, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Mono names stored certificates by issuer key and serial: drop one left by an earlier test environment.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, cert.Subject, false));
            store.Add(cert);
            // Found again by thumbprint, so the sign uses the copy held in the store rather than
            // the object loaded from file.
            var stored = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)[0];
            store.Close();

            string output = Path.Combine(dir, "doc_store.pdf");
            Result result = Sign(TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")), output, new CertificateStore(stored));
            Assert.NotEqual(Result.RESULT_FAIL, result.SuccessState);
            AssertPdfSignedWithStamp(output);
        }

        [Fact]
        public void SignsOtherFileAsDetachedP7s()
        {
            string input = Text("note.txt"), output = Path.Combine(dir, "out", "note_signed.txt");
            Assert.NotEqual(Result.RESULT_FAIL, Sign(input, output, FileCert()).SuccessState);
            AssertDetachedSigned(input, output);
        }

        [Fact]
        public void SignMultipleWritesEachFileIntoOutputFolderWithSuffix()
        {
            // SignMultiple adds the suffix to each output name inside outDir: a.pdf becomes
            // a_firmado.pdf and b.txt becomes b_firmado.txt.
            config.Suffix = "_firmado";
            string outDir = Path.Combine(dir, "multi");
            var inputs = new List<string> { TestEnv.MakePdf(Path.Combine(dir, "a.pdf")), Text("b.txt"), Text("c.txt") };

            List<Result> results = new SignWorker().SignMultiple(inputs, FileCert(), config, outDir).Result;

            Assert.Equal(3, results.Count);
            // Stricter than the single-file tests: every result must be RESULT_OK.
            Assert.All(results, r => Assert.Equal(Result.RESULT_OK, r.SuccessState));
            AssertPdfSignedWithStamp(Path.Combine(outDir, "a_firmado.pdf"));
            AssertDetachedSigned(inputs[1], Path.Combine(outDir, "b_firmado.txt"));
            AssertDetachedSigned(inputs[2], Path.Combine(outDir, "c_firmado.txt"));
        }

        [Fact]
        public void RefusesToSignCertifiedPdf()
        {
            // Level 0 stays set for both signs: the first produces certified.pdf, and the second,
            // signing that file again with the same settings, must fail with code 10003.
            config.RestrictionLevel = 0;
            string certified = Path.Combine(dir, "certified.pdf");
            Assert.NotEqual(Result.RESULT_FAIL, Sign(TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")), certified, FileCert()).SuccessState);

            Result result = Sign(certified, Path.Combine(dir, "again.pdf"), FileCert());

            Assert.Equal(Result.RESULT_FAIL, result.SuccessState);
            Assert.Contains(10003, result.Codes);
        }

        [Fact]
        public void MissingInputGives80001()
        {
            // The input does not exist, and Sign reports this as a failed Result carrying 80001
            // rather than throwing.
            Result result = Sign(Path.Combine(dir, "missing.pdf"), Path.Combine(dir, "out.pdf"), FileCert());

            Assert.Equal(Result.RESULT_FAIL, result.SuccessState);
            Assert.Contains(80001, result.Codes);
        }

        [Fact]
        public void TreeLoggerRecordsTheGroupsOfASign()
        {
            // TreeLogger is a single shared instance, so reports from earlier tests are purged
            // first.
            TreeLogger.Instance.PurgeAllRecords();

            Sign(Text("log.txt"), Path.Combine(dir, "log_signed.txt"), FileCert());

            var reports = TreeLogger.Instance.Reports;
            // Node ids are underscore-separated paths from the root, as in "1_0_0" below, so every
            // report of this first sign after the purge lies under root "1".
            Assert.All(reports, r => Assert.Equal("1", r.nodeRef.id.Split('_')[0]));
            // Three depths are checked: a header on the root node, the certificate check one level
            // down, and the success report at least two levels down.
            Assert.Contains(reports, r => r.IsHeader && r.nodeRef.parent == null);
            Assert.Contains(reports, r => r.Contents == "Verifica certificato" && r.nodeRef.parent != null);
            Assert.Contains(reports, r => r.Contents == "Firmato con successo" && r.nodeRef.parent.parent != null);
        }

        [Fact]
        public void SignWithoutConfigurationUsesTheStoredOne()
        {
            // Saving makes this test's settings, with TSA, CRL and OCSP off, the stored
            // configuration that the overload without a config argument reads.
            config.Save();
            try
            {
                string input = Text("stored.txt"), output = Path.Combine(dir, "stored_signed.txt");
                Result result = new SignWorker().Sign(input, output, FileCert()).Result;
                Assert.NotEqual(Result.RESULT_FAIL, result.SuccessState);
                AssertDetachedSigned(input, output);
            }
            finally
            {
                // Puts the factory values back into the stored file even when an assertion fails.
                Configuration.Restore();
            }
        }

        [Fact]
        public void SignsPdfWithoutAppearanceSettings()
        {
            // A null Appearance must not stop a PDF sign; only the signature's validity is checked
            // here, not any stamp.
            config.Appareance = null;
            string output = Path.Combine(dir, "no_appearance.pdf");

            Result result = Sign(TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")), output, FileCert());

            Assert.NotEqual(Result.RESULT_FAIL, result.SuccessState);
            using (var reader = new PdfReader(output))
                Assert.True(reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single()).Verify());
        }

        [Fact]
        public void ReportAfterASignIsAFreeHeader()
        {
            TreeLogger.Instance.PurgeAllRecords();
            Sign(Text("free.txt"), Path.Combine(dir, "free_signed.txt"), FileCert());

            // Once a sign has finished, a new report belongs to no node: it arrives as a header
            // whose nodeRef is null.
            TreeLogger.Instance.ReportProgress("after the sign");

            Assert.Contains(TreeLogger.Instance.Reports, r => r.Contents == "after the sign" && r.IsHeader && r.nodeRef == null);
        }

        [Fact]
        public void TreeLoggerGivesNullForANodeItDoesNotHold()
        {
            TreeLogger.Instance.PurgeAllRecords();
            Sign(Text("ids.txt"), Path.Combine(dir, "ids_signed.txt"), FileCert());

            // The arguments are a node id and a report index; the unknown ids "7" and "1_40" give
            // null rather than throwing.
            Assert.NotNull(TreeLogger.Instance.GetReportFromIDs("1", 0));
            Assert.Null(TreeLogger.Instance.GetReportFromIDs("7", 0));
            Assert.Null(TreeLogger.Instance.GetReportFromIDs("1_40", 0));
        }

        [Fact]
        public void SavedReportsFindTheirNodesWhenLoaded()
        {
            TreeLogger.Instance.PurgeAllRecords();
            Sign(Text("reload.txt"), Path.Combine(dir, "reload_signed.txt"), FileCert());
            string file = Path.Combine(dir, "reports.json");

            // A JSON round trip: each loaded report must link back to the node whose id equals its
            // NodeID, or to none when NodeID is null, and its ReportID must index that node's
            // contents.
            JsonReportLoggerHandler.Save(file, TreeLogger.Instance.Reports);
            List<Report> loaded = JsonReportLoggerHandler.Load(file);

            Assert.NotEmpty(loaded);
            Assert.All(loaded, r => Assert.Equal(r.NodeID, r.nodeRef?.id));
            Assert.Contains(loaded, r => r.nodeRef != null && r.nodeRef.contents[r.ReportID].Contents == r.Contents);
        }

        [Fact]
        public void ExportingANodeLeavesTheRestOfItsTree()
        {
            // Each node gets one report and an empty child list; ids stay unset, except for the
            // root's, which is set below.
            LogNode Node(int order, LogNode parent) => new LogNode
            {
                orderID = order, parent = parent, nodeName = "n" + order, children = new List<LogNode>(),
                contents = new List<Report> { new Report { Contents = "r" + order } },
            };
            // Root "1" has first (order 0) and second (order 1), and first has inner (order 0), so
            // inner's id works out as "1_0_0".
            LogNode root = Node(1, null), first = Node(0, root), inner = Node(0, first), second = Node(1, root);
            root.id = "1";
            root.children.AddRange(new[] { first, second });
            first.children.Add(inner);

            // SaveForAttachment writes the subtree under first to a file and returns its path.
            // That file must hold inner's id, which is built from the order ids of its ancestors.
            string file = JsonNodeLoggerHandler.SaveForAttachment(first);
            try
            {
                Assert.Contains("\"1_0_0\"", File.ReadAllText(file));
                // Exporting must leave the tree as it was: the parent links stay, and the sibling
                // second gets no id.
                Assert.Same(root, first.parent);
                Assert.Same(root, second.parent);
                Assert.Null(second.id);
                Assert.Equal("", second.contents[0].NodeID);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// An instance field, so each test's changes to position and IgnoresText stay within its
        /// own instance.
        /// </summary>
        private readonly AppearanceTemplate WatermarkTemplate = new AppearanceTemplate
        {
            WatermarkTopBottomMargin = 2, WatermarkLeftRightMargin = 2, WatermarkSpacePercentage = 40, BorderWidth = 2,
        };

        private static Bitmap RedWatermark()
        {
            // A solid red 400 by 100 image at 96 DPI, whose colour lets IsRed find the watermark
            // in the stamp.
            var watermark = new Bitmap(400, 100);
            watermark.SetResolution(96, 96);
            using (var graphics = Graphics.FromImage(watermark))
                graphics.Clear(Color.Red);
            return watermark;
        }

        /// <summary>
        /// Thresholds rather than equality with Color.Red, so red pixels whose colour shifted
        /// slightly in drawing still count.
        /// </summary>
        private static bool IsRed(Color c) => c.R > 200 && c.G < 60 && c.B < 60;

        [Theory]
        [InlineData(AppearanceTemplate.WatermarkPositioning.LOW_TEXT_HIGH_IMAGE)]
        [InlineData(AppearanceTemplate.WatermarkPositioning.HIGH_TEXT_LOW_IMAGE)]
        public void StampOfAWatermarkBesideIgnoredText(int position)
        {
            WatermarkTemplate.WatermarkPosition = position;
            WatermarkTemplate.IgnoresText = true;

            using (var stamp = (Bitmap)ImageGenerationHelper.DrawSignature(RedWatermark(), "Firmado por Elrelia Signer", WatermarkTemplate,
                new Appearance { SignatureBoxWidth = 200, SignatureBoxHeight = 55 }))
            {
                // For a 200 by 55 box the stamp is 800 by 220, four times each side.
                Assert.Equal(new Size(800, 220), stamp.Size);
                // In both positions, some pixel of the row 20 pixels above the bottom edge must be
                // red, so with the text ignored the watermark reaches the lower part of the stamp.
                Assert.Contains(Enumerable.Range(0, stamp.Width), x => IsRed(stamp.GetPixel(x, stamp.Height - 20)));
            }
        }

        [Fact]
        public void BackgroundWatermarkLiesBehindTheText()
        {
            WatermarkTemplate.WatermarkPosition = AppearanceTemplate.WatermarkPositioning.BACKGROUND_IMAGE_WITH_DEFAULT_TEXT_FORMATTING;
            WatermarkTemplate.IgnoresText = false;

            using (var stamp = (Bitmap)ImageGenerationHelper.DrawSignature(RedWatermark(), "Firmado por Elrelia Signer con una firma de prueba del documento",
                WatermarkTemplate, new Appearance { SignatureBoxWidth = 200, SignatureBoxHeight = 55 }))
            {
                Assert.Equal(new Size(800, 220), stamp.Size);
                // Some letter of the text is drawn over the watermark: red lies on both sides of it in its row.
                bool textOverWatermark = Enumerable.Range(0, stamp.Height).Any(y =>
                {
                    // Between the first and last red pixel of a row, a pixel whose channels are
                    // all under 100 counts as text. When a row has no red, FindIndex and
                    // FindLastIndex give -1 and -1, and Math.Max turns the count of -1 into 0, so
                    // the range is empty.
                    var row = Enumerable.Range(0, stamp.Width).Select(x => stamp.GetPixel(x, y)).ToList();
                    int firstRed = row.FindIndex(IsRed), lastRed = row.FindLastIndex(IsRed);
                    return Enumerable.Range(firstRed + 1, System.Math.Max(0, lastRed - firstRed - 1)).Any(x => row[x].R < 100 && row[x].G < 100 && row[x].B < 100);
                });
                Assert.True(textOverWatermark);
            }
        }
    }
}
