/*
 * Tests the PDF signing path of SignWorker with CRL and OCSP checks and a timestamp authority, and
 * the certificate and TSA client pieces that path uses. The first five tests build a Configuration
 * with Config, sign a fresh PDF with Sign, then read the single signature back through Signature
 * and AssertTimestamped, checking the result codes and the embedded token. The later tests make
 * their own RSA keys, certificates, CRLs and OCSP responses with NewKey, NewCert, NewCrl and
 * NewOcspResponse. They serve these from a Responder on a free loopback port and change the served
 * bytes between calls to CertificateSignature's checks. xunit shares the StandInServers fixture
 * across all tests of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Clients;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Tests.Support;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;

namespace Elrelia.Signer.Tests.Timestamp
{
    // SignWorker.Sign of a PDF with CRL and OCSP checks and a TSA, against the local stand-in servers.
    public class TimestampTests : IClassFixture<StandInServers>
    {
        /// <summary>
        /// TSA URL the signing tests expect to answer; TsaResponseToAnotherRequest_IsRefused also
        /// posts raw timestamp queries straight to it.
        /// </summary>
        private const string Tsa = "http://127.0.0.1:18082/";
        /// <summary>
        /// A loopback URL the tests treat as having no TSA, so the timestamp request fails and
        /// ShouldContinueOnError decides whether signing still succeeds.
        /// </summary>
        private const string NoTsa = "http://127.0.0.1:18089/";
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own directory and in.pdf
        /// and out.pdf never collide between tests.
        /// </summary>
        private readonly string dir = TestEnv.NewTempDir();

        /// <summary>
        /// Starts from Configuration.Load and overrides only what these tests rely on: both
        /// revocation checks follow checks, the visible appearance is off, and an active TSA is set
        /// with the given URL and error flags.
        /// </summary>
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

        /// <summary>
        /// Signs a newly made PDF with the given PKCS#12 file and the shared test PIN, blocking on
        /// the task's Result; output receives the signed file's path even when signing fails.
        /// </summary>
        private Result Sign(string p12, Configuration config, out string output)
        {
            string input = TestEnv.MakePdf(Path.Combine(dir, "in.pdf"));
            output = Path.Combine(dir, "out.pdf");
            return new SignWorker().Sign(input, output, new CertificateFile(p12, TestEnv.Pin), config).Result;
        }

        /// <summary>
        /// Requires exactly one signature field, verifies it, and also hands back the raw Contents
        /// bytes so AssertTimestamped can parse them as CMS.
        /// </summary>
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
            // The CMS signer's signature value is the data whose SHA-256 the TSA imprint must
            // equal; Single fails the test if the CMS holds more than one signer.
            SignerInformation signer = new CmsSignedData(contents).GetSignerInfos().GetSigners().Single();
            Assert.Equal(DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
            // Validates the token with the certificate it names as its signer among those it
            // carries; a token without that certificate makes Single throw.
            token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).Single());
        }

        [Fact]
        public void GoodCertificate_PassesCrlAndOcsp_AndIsTimestamped()
        {
            Result result = Sign(TestEnv.SignerP12, Config(true, Tsa), out string pdf);

            Assert.Equal(Result.RESULT_OK, result.SuccessState);
            // The tests read the first two codes against the CRL and OCSP checks and the last
            // against the TSA; here all three are zero.
            Assert.Equal(new[] { 0, 0, 0 }, result.Codes);
            AssertTimestamped(pdf);
        }

        [Fact]
        public void RevokedCertificate_WarnsOnCrlAndOcsp()
        {
            // The certificate in revoked.p12 makes both checks report, which gives a warning
            // rather than a failure, and the TSA code stays 0.
            Result result = Sign(Path.Combine(TestEnv.Dir, "revoked.p12"), Config(true, Tsa), out _);

            Assert.Equal(Result.RESULT_WARNING, result.SuccessState);
            Assert.Equal(new[] { 60001, 40012, 0 }, result.Codes);
        }

        [Fact]
        public void UnreachableTsa_ContinueOnError_SignsWithoutTimestamp()
        {
            // Checks are off, so only the TSA outcome matters; with continueOnError the failed
            // request leaves the last code at 0 and the PDF is signed without a token.
            Result result = Sign(TestEnv.SignerP12, Config(false, NoTsa, continueOnError: true), out string pdf);

            Assert.Equal(0, result.Codes.Last());
            Assert.Null(Signature(pdf, out _).TimeStampToken);
        }

        [Fact]
        public void UnreachableTsa_NoContinue_FailsWithTsaCode()
        {
            // The same unreachable TSA without continueOnError fails the whole sign, and the last
            // code carries the TSA error.
            Result result = Sign(TestEnv.SignerP12, Config(false, NoTsa), out _);

            Assert.Equal(Result.RESULT_FAIL, result.SuccessState);
            Assert.Equal(50002, result.Codes.Last());
        }

        [Fact]
        public void HttpsTsaFailing_TryHttp_RetriesOverHttp()
        {
            // The HTTPS URL on the TSA's port fails, and with tryHttp the client retries the same
            // address over HTTP, which returns a token that must validate.
            Result result = Sign(TestEnv.SignerP12, Config(false, "https://127.0.0.1:18082/", tryHttp: true), out string pdf);

            Assert.Equal(0, result.Codes.Last());
            AssertTimestamped(pdf);
        }

        // The CRL check takes only a CRL signed with the key of the certificate's issuer.
        [Fact]
        public void CrlSignedByAnotherKey_FailsTheCrlCheck()
        {
            // The CA key signs the leaf; otherKey signs the CRL that must be refused.
            AsymmetricCipherKeyPair caKey = NewKey(), leafKey = NewKey(), otherKey = NewKey();
            byte[] crl = null;
            // The responder's lambda reads crl on each request, so reassigning it below changes
            // what the next VerifyCRL downloads.
            using (var server = new Responder(_ => crl))
            {
                X509Certificate ca = NewCert("CN=Test CA", caKey.Public, "CN=Test CA", caKey.Private);
                // The leaf's distribution point names ca.crl on the responder, which answers any
                // path with the current crl bytes.
                var distributionPoint = new DistributionPoint(new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, server.Url + "ca.crl"))), null, null);
                X509Certificate leaf = NewCert("CN=Test Leaf", leafKey.Public, "CN=Test CA", caKey.Private, X509Extensions.CrlDistributionPoints, new CrlDistPoint(new[] { distributionPoint }));
                // The path lists leaf then CA, and GetIssuerCertificate must pick the CA from it,
                // as the assertion checks.
                var cert = new CertificateSignature(leaf) { CertificatePath = new List<X509Certificate> { leaf, ca } };
                Assert.Equal(ca, cert.GetIssuerCertificate());

                // An empty CRL signed by the CA key passes; the same issuer name signed by
                // otherKey fails, so the check verifies the signature and not just the issuer
                // name.
                crl = NewCrl("CN=Test CA", caKey.Private);
                Assert.True(cert.VerifyCRL());
                crl = NewCrl("CN=Test CA", otherKey.Private);
                Assert.False(cert.VerifyCRL());
            }
        }

        // The OCSP check needs the one status of the asked certificate in the response.
        [Fact]
        public void OcspResponseWithoutTheOneStatusOfTheCertificate_FailsTheOcspCheck()
        {
            AsymmetricCipherKeyPair caKey = NewKey(), leafKey = NewKey();
            X509Certificate ca = NewCert("CN=Test CA", caKey.Public, "CN=Test CA", caKey.Private);
            // The responder reads statuses on each request, so each VerifyOcsp call below sees the
            // list as it stands at that moment.
            var statuses = new List<(BigInteger serial, CertificateStatus status)>();
            using (var server = new Responder(_ => NewOcspResponse(ca, caKey.Private, statuses)))
            {
                var ocsp = new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, server.Url));
                X509Certificate leaf = NewCert("CN=Test Leaf", leafKey.Public, "CN=Test CA", caKey.Private, X509Extensions.AuthorityInfoAccess, new AuthorityInformationAccess(ocsp));
                var cert = new CertificateSignature(leaf) { CertificatePath = new List<X509Certificate> { leaf, ca } };

                // One Good status for the leaf's serial passes.
                statuses.Add((leaf.SerialNumber, CertificateStatus.Good));
                Assert.True(cert.VerifyOcsp());
                // A response with no entries, so no status for the leaf, fails.
                statuses.Clear();
                Assert.False(cert.VerifyOcsp());
                // A revoked status for the leaf plus a Good one for serial + 1 fails: another
                // certificate's Good status must not count for this one.
                statuses.Add((leaf.SerialNumber, new RevokedStatus(DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise)));
                statuses.Add((leaf.SerialNumber.Add(BigInteger.One), CertificateStatus.Good));
                Assert.False(cert.VerifyOcsp());
            }
        }

        // A certificate naming only its OCSP responder has no "CA Issuers" access location.
        [Fact]
        public void AuthorityInformationAccessOfAnAbsentMethodIsNull()
        {
            AsymmetricCipherKeyPair key = NewKey();
            // Only an OCSP entry is added; the URL is never contacted, only read back.
            var ocsp = new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, "http://127.0.0.1:18081"));
            var cert = new CertificateSignature(NewCert("CN=Test Leaf", key.Public, "CN=Test CA", key.Private, X509Extensions.AuthorityInfoAccess, new AuthorityInformationAccess(ocsp)));

            // The OCSP location comes back as given, and asking for the CA Issuers method yields
            // null rather than the OCSP entry.
            Assert.Equal("http://127.0.0.1:18081", cert.GetAuthorityInformationAccess(Elrelia.Signer.Core.Certificates.Certificate.AccessDescriptions.OCSP).AccessLocation.Name.ToString());
            Assert.Null(cert.GetAuthorityInformationAccess(Elrelia.Signer.Core.Certificates.Certificate.AccessDescriptions.CA));
        }

        // The client takes only a token that answers its own request: the stand-in's answer to another imprint is refused.
        [Fact]
        public void TsaResponseToAnotherRequest_IsRefused()
        {
            byte[] imprint = DigestUtilities.CalculateDigest("SHA-256", Encoding.ASCII.GetBytes("a signature"));
            byte[] other = DigestUtilities.CalculateDigest("SHA-256", Encoding.ASCII.GetBytes("another signature"));
            // A token fetched by the client itself for imprint shows that a matching answer is
            // accepted.
            var token = new TimeStampToken(new CmsSignedData(new TSAClientCustom(Tsa).GetTimeStampToken(imprint)));
            Assert.Equal(imprint, token.TimeStampInfo.GetMessageImprintDigest());

            byte[] reply;
            using (var client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/timestamp-query";
                // Fetches a real TSA reply for the other imprint, with nonce 1, by posting a raw
                // timestamp query past the client.
                reply = client.UploadData(Tsa, new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha256, other, BigInteger.ValueOf(1)).GetEncoded());
            }
            // The responder replays that reply to every request, so the client asking for imprint
            // receives a signed token for another imprint and must throw TspValidationException.
            using (var server = new Responder(_ => reply))
                Assert.Throws<TspValidationException>(() => new TSAClientCustom(server.Url).GetTimeStampToken(imprint));
        }

        /// <summary>
        /// Generates a fresh 1024-bit RSA pair from a new SecureRandom on each call.
        /// </summary>
        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Seeded from the clock's ticks and incremented for each certificate, so certificates made
        /// in one run get different serials.
        /// </summary>
        private static long serial = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Builds a v3 certificate valid from a day ago to a year ahead, signed with SHA256WithRSA
        /// by issuerKey; passing the subject's own private key makes it self-signed. At most one
        /// extension is added, marked non-critical.
        /// </summary>
        private static X509Certificate NewCert(string subject, AsymmetricKeyParameter key, string issuer, AsymmetricKeyParameter issuerKey, DerObjectIdentifier extension = null, Asn1Encodable value = null)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(++serial));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(key);
            if (extension != null)
                generator.AddExtension(extension, false, value);
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey));
        }

        /// <summary>
        /// Builds a CRL with no revoked entries for the issuer name, current from a day ago to a
        /// day ahead, and returns its DER bytes.
        /// </summary>
        private static byte[] NewCrl(string issuer, AsymmetricKeyParameter key)
        {
            var generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key)).GetEncoded();
        }

        /// <summary>
        /// Builds a successful OCSP response identified by the CA's subject name, with one entry
        /// per listed serial, each CertificateID hashed with SHA-1 against ca; an empty list gives
        /// a response with no entries.
        /// </summary>
        private static byte[] NewOcspResponse(X509Certificate ca, AsymmetricKeyParameter key, List<(BigInteger serial, CertificateStatus status)> statuses)
        {
            var generator = new BasicOcspRespGenerator(new RespID(ca.SubjectDN));
            foreach (var (serial, status) in statuses)
                generator.AddResponse(new CertificateID(CertificateID.HashSha1, ca, serial), status);
            // Signed by key at the current time, with no certificates attached since the chain
            // argument is null.
            BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key), null, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
        }

        // A web server on a free loopback port that answers every request with answer(request body).
        private sealed class Responder : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url;

            public Responder(Func<byte[], byte[]> answer)
            {
                // HttpListener prefixes must end with a slash, hence the trailing "/" after the
                // free port.
                Url = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serves requests one at a time on a pool task; once Dispose closes the listener,
                // GetContext throws and the loop returns.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        var body = new MemoryStream();
                        // The whole request body is read before answer is called, so answer always
                        // gets the complete bytes.
                        context.Request.InputStream.CopyTo(body);
                        byte[] reply = answer(body.ToArray());
                        // The length is set before writing so the client knows where the reply
                        // ends.
                        context.Response.ContentLength64 = reply.Length;
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }
    }
}
