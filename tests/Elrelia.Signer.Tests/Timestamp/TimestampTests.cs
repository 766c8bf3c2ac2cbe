using System;
using System.IO;
using System.Linq;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace Elrelia.Signer.Tests.Timestamp
{
    // SignWorker.Sign of a PDF with CRL and OCSP checks and a TSA, against the local stand-in servers.
    public class TimestampTests : IClassFixture<StandInServers>
    {
        private const string Tsa = "http://127.0.0.1:18082/";
        private const string NoTsa = "http://127.0.0.1:18089/";
        private readonly string dir = TestEnv.NewTempDir();

        private static Configuration Config(bool checks, string tsaUrl, bool continueOnError = false, bool tryHttp = false)
        {
            Configuration config = Configuration.Load();
            config.CheckCrl = checks;
            config.CheckOcsp = checks;
            config.Appareance.Visible = false;
            config.RestrictionLevel = 3;
            config.Tsa = new Elrelia.Signer.Core.Tsa { Active = true, Url = tsaUrl, ShouldContinueOnError = continueOnError, ShouldTryHttp = tryHttp };
            return config;
        }

        private Result Sign(string p12, Configuration config, out string output)
        {
            string input = TestEnv.MakePdf(Path.Combine(dir, "in.pdf"));
            output = Path.Combine(dir, "out.pdf");
            return new SignWorker().Sign(input, output, new CertificateFile(p12, TestEnv.Pin), config).Result;
        }

        private static PdfPkcs7 Signature(string pdf, out byte[] contents)
        {
            using (var reader = new PdfReader(pdf))
            {
                string name = reader.AcroFields.GetSignatureNames().Single();
                contents = reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.Contents).GetOriginalBytes();
                var pkcs7 = reader.AcroFields.VerifySignature(name);
                Assert.True(pkcs7.Verify());
                return pkcs7;
            }
        }

        // The token's imprint is the SHA-256 of the signature value (the port's VerifyTimestampImprint knows only SHA-1).
        private static void AssertTimestamped(string pdf)
        {
            TimeStampToken token = Signature(pdf, out byte[] contents).TimeStampToken;
            Assert.NotNull(token);
            SignerInformation signer = new CmsSignedData(contents).GetSignerInfos().GetSigners().Single();
            Assert.Equal(DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
            token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).Single());
        }

        [Fact]
        public void GoodCertificate_PassesCrlAndOcsp_AndIsTimestamped()
        {
            Result result = Sign(TestEnv.SignerP12, Config(true, Tsa), out string pdf);

            Assert.Equal(Result.RESULT_OK, result.SuccessState);
            Assert.Equal(new[] { 0, 0, 0 }, result.Codes);
            AssertTimestamped(pdf);
        }

        [Fact]
        public void RevokedCertificate_WarnsOnCrlAndOcsp()
        {
            Result result = Sign(Path.Combine(TestEnv.Dir, "revoked.p12"), Config(true, Tsa), out _);

            Assert.Equal(Result.RESULT_WARNING, result.SuccessState);
            Assert.Equal(new[] { 60001, 40012, 0 }, result.Codes);
        }

        [Fact]
        public void UnreachableTsa_ContinueOnError_SignsWithoutTimestamp()
        {
            Result result = Sign(TestEnv.SignerP12, Config(false, NoTsa, continueOnError: true), out string pdf);

            Assert.Equal(0, result.Codes.Last());
            Assert.Null(Signature(pdf, out _).TimeStampToken);
        }

        [Fact]
        public void UnreachableTsa_NoContinue_FailsWithTsaCode()
        {
            Result result = Sign(TestEnv.SignerP12, Config(false, NoTsa), out _);

            Assert.Equal(Result.RESULT_FAIL, result.SuccessState);
            Assert.Equal(50002, result.Codes.Last());
        }

        [Fact]
        public void HttpsTsaFailing_TryHttp_RetriesOverHttp()
        {
            Result result = Sign(TestEnv.SignerP12, Config(false, "https://127.0.0.1:18082/", tryHttp: true), out string pdf);

            Assert.Equal(0, result.Codes.Last());
            AssertTimestamped(pdf);
        }
    }
}
