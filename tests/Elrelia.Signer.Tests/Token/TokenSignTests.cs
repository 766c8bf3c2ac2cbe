/*
 * Tests signing with a SoftHSM token key through SignWorker: for a PDF the embedded signature is
 * checked by iTextSharp, pdfsig and VerifyWorker, and for another file the output must be an
 * unchanged copy with a detached .p7s beside it. The constructor loads the configuration and
 * points its providers at SoftHSM. It also turns off the TSA and both revocation checks, then
 * picks the "Elrelia Signer" certificate as the callers do, so signing depends only on the token.
 * Sign writes into an out folder of the per-test directory and fails the test only on RESULT_FAIL,
 * showing the result message.
 */
using System.IO;
using System.Linq;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Core.Signatures;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Elrelia.Signer.Tests.Token
{
    // SignWorker.Sign with a certificate of the SoftHSM token, chosen the way the callers do (GetCerts, then CertificateToken).
    public class TokenSignTests
    {
        private readonly Configuration config;
        private readonly TokenCertificate signer;
        private readonly string dir = TestEnv.NewTempDir();

        public TokenSignTests()
        {
            config = Configuration.Load();
            TestEnv.UseSoftHsmProviders(config);
            config.Tsa.Active = false;
            config.CheckCrl = false;
            config.CheckOcsp = false;
            // The providers become the name-to-library map TokenHelper takes; Single fails if the
            // certificate is missing or listed twice.
            signer = TokenHelper.GetCerts(config.Providers.ToDictionary(x => x.Name, x => x.Hardware), TokenHelperTests.Serial(), TestEnv.Pin)
                .Single(x => x.Name == "Elrelia Signer");
        }

        private string Sign(Certificate cert, string input)
        {
            // Adds _signed before the extension in an out subfolder, so dir/doc.pdf gives
            // dir/out/doc_signed.pdf.
            string output = Path.Combine(dir, "out", Path.GetFileNameWithoutExtension(input) + "_signed" + Path.GetExtension(input));
            Result result = new SignWorker().Sign(input, output, cert, config).Result;
            // Warnings are accepted; only a failure stops the test, with the result message as the
            // reason.
            Assert.True(result.SuccessState != Result.RESULT_FAIL, result.Message);
            return output;
        }

        private void AssertPdfSigned(string pdf)
        {
            using (var reader = new PdfReader(pdf))
            {
                // Verify checks the signed bytes, and the signing certificate must be the token's
                // own.
                var pkcs7 = reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single());
                Assert.True(pkcs7.Verify());
                Assert.Equal(signer.Certificate, pkcs7.SigningCertificate);
            }
            // pdfsig is a separate verifier run on the same file, and its output must report a
            // valid signature.
            Assert.Contains("Signature Validation: Signature is Valid.", TestEnv.Run("pdfsig", "\"" + pdf + "\""));
        }

        private void AssertDetachedSigned(string input, string output)
        {
            byte[] data = File.ReadAllBytes(input);
            // For a non-PDF input the output is a byte-for-byte copy of it.
            Assert.Equal(data, File.ReadAllBytes(output));
            // The .p7s is detached CMS, so its content is given from the input bytes; the single
            // signer info must verify with the token certificate.
            var cms = new CmsSignedData(new CmsProcessableByteArray(data), File.ReadAllBytes(Path.ChangeExtension(output, ".p7s")));
            var signerInfo = cms.GetSignerInfos().GetSigners().Single();
            Assert.True(signerInfo.Verify(signer.Certificate));
        }

        private string TextFile(string name)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "text of " + name);
            return path;
        }

        [Fact]
        public void SignsAPdfOnTheToken()
        {
            AssertPdfSigned(Sign(new CertificateToken(signer), TestEnv.MakePdf(Path.Combine(dir, "doc.pdf"))));
        }

        [Fact]
        public void TokenPdfSignatureDigestIsSha256AndVerifies()
        {
            string pdf = Sign(new CertificateToken(signer), TestEnv.MakePdf(Path.Combine(dir, "doc.pdf")));

            AssertPdfSigned(pdf);
            using (var reader = new PdfReader(pdf))
                Assert.Equal("SHA256", reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single()).GetHashAlgorithm());
            // VerifyWorker with the same configuration must report RESULT_OK, not just a warning.
            Result verified = new VerifyWorker().Verify(pdf, config).Result;
            Assert.True(verified.SuccessState == Result.RESULT_OK, verified.Message);
        }

        // The signature of a PKCS#12 certificate, closed the way the PDF signer closes the token's.
        [Fact]
        public void PdfPkSignatureClosesTheSignatureItGives()
        {
            // The PKCS#12 certificate is processed, wrapped in PdfPkSignature, and Close gets back
            // the value GetSignature returned; the test passes if nothing throws.
            var cert = new CertificateFile(TestEnv.SignerP12, TestEnv.Pin);
            cert.ProcessCert();
            var signature = new PdfPkSignature(cert);

            signature.Close(signature.GetSignature());
        }

        [Fact]
        public void SignsAnotherFileAsADetachedP7s()
        {
            string input = TextFile("doc.txt");
            AssertDetachedSigned(input, Sign(new CertificateToken(signer), input));
        }

        [Fact]
        public void TwoSignsInARowBothWork()
        {
            // The same CertificateToken object serves all four signs, two PDFs then two detached
            // files.
            var cert = new CertificateToken(signer);
            AssertPdfSigned(Sign(cert, TestEnv.MakePdf(Path.Combine(dir, "a.pdf"))));
            AssertPdfSigned(Sign(cert, TestEnv.MakePdf(Path.Combine(dir, "b.pdf"))));
            string first = TextFile("a.txt"), second = TextFile("b.txt");
            AssertDetachedSigned(first, Sign(cert, first));
            AssertDetachedSigned(second, Sign(cert, second));
        }

        [Fact]
        public void AWrongPinFailsTheSignAndTheNextSignStillWorks()
        {
            // A separate TokenCertificate is read so that changing its password leaves signer with
            // the right PIN.
            var wrong = TokenHelper.GetCerts(config.Providers.ToDictionary(x => x.Name, x => x.Hardware), TokenHelperTests.Serial(), TestEnv.Pin)
                .Single(x => x.Name == "Elrelia Signer");
            wrong.Password = "9999";
            string input = TestEnv.MakePdf(Path.Combine(dir, "doc.pdf"));

            Result result = new SignWorker().Sign(input, Path.Combine(dir, "out", "wrong.pdf"), new CertificateToken(wrong), config).Result;

            Assert.Equal(Result.RESULT_FAIL, result.SuccessState);
            // The PKCS#11 return code's name reaches the result message.
            Assert.Contains("CKR_PIN_INCORRECT", result.Message);
            // Signing the same input with the right PIN right afterwards must still succeed.
            AssertPdfSigned(Sign(new CertificateToken(signer), input));
        }
    }
}
