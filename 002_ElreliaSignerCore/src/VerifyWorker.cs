/*
 * Checks one file or every file of a folder and merges the outcomes into a single Result. Verify
 * opens a report group in the shared TreeLogger and expands the input into files. VerifyFile gives
 * each file its own nested group and chooses the path by content: PDFs are checked through
 * iTextSharp's embedded signature, everything else as data plus a detached CMS signature parsed
 * with BouncyCastle. Both paths end in CheckSignature, which collects failures of certificate
 * validity, the optional expected issuer, CRL and OCSP checks and the time-stamp imprint. Errors
 * become failed Results instead of propagating to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Utils.CRLogger;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Elrelia.Signer.Core
{
    /// <summary>
    /// Verifies the signatures this suite makes: the signature inside a signed PDF, and the
    /// detached .p7s written beside any other file. A directory has each of its files verified.
    /// </summary>
    public class VerifyWorker
    {
        /// <summary>
        /// The four-byte header that IsPdf compares with a file's first bytes.
        /// </summary>
        private static readonly byte[] pdfHeader = new byte[] { 0x25, 0x50, 0x44, 0x46 };

        /// <summary>
        /// certificatePath, when given, is a certificate file: the signature must then be made with
        /// that certificate or with one it issued.
        /// </summary>
        public async Task<Result> Verify(string file, Configuration configuration, string certificatePath = null)
        {
            // The work is synchronous file and network I/O, so it runs on the thread pool and the
            // caller only awaits the combined Result.
            return await Task.Run(() =>
            {
                TreeLogger logger = TreeLogger.Instance;
                // The matching FinalizeReportGroup is in the finally block, so the logger's groups
                // stay balanced even when listing inputs or loading the certificate throws.
                logger.BeginReportGroup(Resource.ValidationStart);
                List<Result> results = new List<Result>();

                try
                {
                    // The expected certificate is loaded once, before any file. If loading fails,
                    // no file is verified and a single CertificateLoadingError entry is returned.
                    X509Certificate expected = string.IsNullOrEmpty(certificatePath) ? null : LoadCertificate(certificatePath);

                    // VerifyFile catches each file's own errors, so one bad file does not stop the
                    // rest. Only GetInputs and LoadCertificate can reach the catch blocks below.
                    foreach (var input in GetInputs(file))
                        results.Add(VerifyFile(input, configuration, expected));
                }
                catch (HandledException he)
                {
                    results.Add(new Result(he.Code) { SuccessState = Result.RESULT_FAIL, Message = he.Message, HandledException = he });
                    logger.ReportException(he);
                }
                catch (Exception e)
                {
                    // Exceptions that are not HandledException all share UnhandledErrorCode and
                    // keep their own message.
                    results.Add(new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e });
                    logger.ReportException(e);
                }
                finally
                {
                    logger.ReportProgress(Resource.ValidationDone, false);
                    logger.FinalizeReportGroup(Resource.ValidationStart);
                }

                return new Result(results);
            });
        }

        private List<string> GetInputs(string file)
        {
            // A folder contributes only its top-level files. A folder holding nothing but .p7s
            // files, an empty folder, a null path or a missing path all end in the
            // FileMissingError below.
            if (!string.IsNullOrEmpty(file) && Directory.Exists(file))
            {
                // Signature files are skipped here because VerifyDetached finds each one from its
                // data file.
                var files = Directory.GetFiles(file).Where(x => !IsDetachedSignature(x)).ToList();
                if (files.Count > 0)
                    return files;
            }
            else if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                // A single .p7s path is accepted; VerifyDetached then looks for its data file.
                return new List<string> { file };
            }

            throw new HandledException(string.Format(Resource.UnsupportedValidateFile, file), (int)HandledException.Codes.FileMissingError);
        }

        private Result VerifyFile(string input, Configuration configuration, X509Certificate expected)
        {
            TreeLogger logger = TreeLogger.Instance;
            var caption = string.Format(Resource.ValidationStarted, input);
            logger.BeginReportGroup(caption);

            try
            {
                // The path is chosen by the file's first bytes, not its extension, so a renamed
                // PDF still gets the embedded check.
                return IsPdf(input) ? VerifyPdf(input, configuration, expected) : VerifyDetached(input, configuration, expected);
            }
            catch (HandledException he)
            {
                logger.ReportException(he);
                return new Result(he.Code) { SuccessState = Result.RESULT_FAIL, Message = he.Message, HandledException = he };
            }
            catch (Exception e)
            {
                logger.ReportException(e);
                // The message names the file, so an unexpected error is traceable when a folder
                // was verified.
                return new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = string.Format(Resource.ErrorValidating, input, e.Message), HandledException = e };
            }
            finally
            {
                logger.FinalizeReportGroup(caption);
            }
        }

        private Result VerifyPdf(string input, Configuration configuration, X509Certificate expected)
        {
            using (PdfReader reader = new PdfReader(input))
            {
                AcroFields fields = reader.AcroFields;
                var names = fields.GetSignatureNames();

                // Exactly one signature field is accepted. None gives the no-signature code; more
                // than one gives the generic error with the multiple-signature message.
                if (names.Count == 0)
                    throw new HandledException(Resource.VerificationFailedNoSignature, (int)HandledException.Codes.VerificationFailedNoSignatureError);
                if (names.Count > 1)
                    throw new HandledException(Resource.VerificationFailedMultipleSignature, (int)HandledException.Codes.VerificationGenericError);

                TreeLogger.Instance.ReportProgress(string.Format(Resource.ValidatingSignature, names[0]), false);
                PdfPkcs7 pkcs7 = fields.VerifySignature(names[0]);

                // Both checks must pass: the signed byte range must cover the whole file, so
                // nothing was appended after signing, and the PKCS#7 digest and signature value
                // must verify. Either failure is reported as an integrity error.
                if (!fields.SignatureCoversWholeDocument(names[0]) || !pkcs7.Verify())
                    throw new HandledException(Resource.VerificationFailedIntegrity, (int)HandledException.Codes.VerificationFailedIntegrityError);

                bool hasTimestamp = pkcs7.TimeStampToken != null;
                // A time-stamp's time is preferred over the sign date the signer itself recorded.
                DateTime date = hasTimestamp ? pkcs7.TimeStampDate : pkcs7.SignDate;

                // The raw Contents bytes are parsed again with BouncyCastle to get the first
                // signer's signature value, which the token's imprint must hash to. With no token,
                // the && skips this parse entirely.
                byte[] contents = fields.GetSignatureDictionary(names[0]).GetAsString(PdfName.Contents).GetOriginalBytes();
                bool timestampValid = hasTimestamp && ImprintMatches(pkcs7.TimeStampToken, new CmsSignedData(contents).GetSignerInfos().GetSigners()[0].GetSignature());

                return CheckSignature(input, pkcs7.SigningCertificate, date, hasTimestamp, timestampValid, configuration, expected);
            }
        }

        /// <summary>
        /// The input is the signed file or its .p7s; the other one is found beside it, named as
        /// the file signer names it (the same name with the .p7s extension).
        /// </summary>
        private Result VerifyDetached(string input, Configuration configuration, X509Certificate expected)
        {
            string dataFile = input;
            // By default the input is the data file. For example, C:\a\doc.txt is paired with
            // C:\a\doc.p7s.
            string signatureFile = Path.ChangeExtension(input, ".p7s");

            if (IsDetachedSignature(input))
            {
                signatureFile = input;
                string name = Path.GetFileNameWithoutExtension(input);
                // For doc.txt.p7s the name is "doc.txt", which matches the file doc.txt. For
                // doc.p7s the name is "doc", so the first of doc.txt, doc.pdf and so on that
                // Directory.GetFiles returns is used.
                dataFile = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(input)))
                    .FirstOrDefault(x => !IsDetachedSignature(x) && (Path.GetFileName(x) == name || Path.GetFileNameWithoutExtension(x) == name));
                if (dataFile == null)
                    throw new HandledException(string.Format(Resource.UnsupportedValidateFile, input), (int)HandledException.Codes.FileMissingError);
            }

            if (!File.Exists(signatureFile))
                throw new HandledException(Resource.VerificationFailedNoSignature, (int)HandledException.Codes.VerificationFailedNoSignatureError);

            TreeLogger.Instance.ReportProgress(string.Format(Resource.ValidatingSignature, Path.GetFileName(signatureFile)), false);
            // A detached signature does not hold the content, so the data bytes are supplied
            // separately and the message digest is checked against them.
            CmsSignedData signedData = new CmsSignedData(new CmsProcessableByteArray(File.ReadAllBytes(dataFile)), File.ReadAllBytes(signatureFile));
            var signers = signedData.GetSignerInfos().GetSigners();

            // The same single-signer rule as for PDFs, with the same codes.
            if (signers.Count == 0)
                throw new HandledException(Resource.VerificationFailedNoSignature, (int)HandledException.Codes.VerificationFailedNoSignatureError);
            if (signers.Count > 1)
                throw new HandledException(Resource.VerificationFailedMultipleSignature, (int)HandledException.Codes.VerificationGenericError);

            SignerInformation signer = signers[0];
            // The certificate is looked up among those embedded in the .p7s by the signer's ID. If
            // none is there, the expected certificate is used; with neither, the file counts as
            // unsigned.
            X509Certificate certificate = signedData.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault() ?? expected;
            if (certificate == null)
                throw new HandledException(Resource.VerificationFailedNoSignature, (int)HandledException.Codes.VerificationFailedNoSignatureError);

            // Date precedence, highest first: the time-stamp's generation time, then the
            // signing-time attribute, then the current time.
            DateTime date = DateTime.UtcNow;
            var signingTime = signer.SignedAttributes?[CmsAttributes.SigningTime];
            if (signingTime != null)
                date = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(signingTime.AttrValues[0]).ToDateTime();

            // A false result and a CmsException are both reported as an integrity error, and the
            // CmsException is kept as the inner exception.
            try
            {
                if (!signer.Verify(certificate))
                    throw new HandledException(Resource.VerificationFailedIntegrity, (int)HandledException.Codes.VerificationFailedIntegrityError);
            }
            catch (CmsException e)
            {
                throw new HandledException(Resource.VerificationFailedIntegrity, e, (int)HandledException.Codes.VerificationFailedIntegrityError);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateException)
            {
                // Outside the certificate's validity at the signing time: reported as an invalid
                // signature below.
            }

            // The token, when present, is the first value of the unsigned signature-time-stamp
            // attribute, wrapped in a CMS ContentInfo.
            var timestamp = signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            bool timestampValid = false;
            if (timestamp != null)
            {
                TimeStampToken token = new TimeStampToken(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(timestamp.AttrValues[0]));
                timestampValid = ImprintMatches(token, signer.GetSignature());
                date = token.TimeStampInfo.GenTime;
            }

            return CheckSignature(input, certificate, date, timestamp != null, timestampValid, configuration, expected);
        }

        /// <summary>
        /// The time-stamp token's imprint is the digest of the signature value, made with the token's own algorithm.
        /// </summary>
        private static bool ImprintMatches(TimeStampToken token, byte[] signature)
        {
            // The signature value is hashed with the algorithm OID named in the token and compared
            // byte for byte with the stored imprint.
            byte[] imprint = DigestUtilities.CalculateDigest(token.TimeStampInfo.HashAlgorithm.Algorithm, signature);
            return Arrays.AreEqual(imprint, token.TimeStampInfo.GetMessageImprintDigest());
        }

        /// <summary>
        /// The signature is intact; checks its certificate (validity at the signing date, the
        /// chosen certificate, CRL and OCSP as the configuration asks) and its time-stamp.
        /// </summary>
        private Result CheckSignature(string input, X509Certificate certificate, DateTime date, bool hasTimestamp, bool timestampValid, Configuration configuration, X509Certificate expected)
        {
            TreeLogger logger = TreeLogger.Instance;
            List<Result> results = new List<Result>();
            // The common name of the subject, or the whole subject DN when it has no CN.
            string signerName = certificate.SubjectDN.GetValueList(X509Name.CN).FirstOrDefault() ?? certificate.SubjectDN.ToString();
            // A DateTime of unspecified kind is treated as local time by ToUniversalTime.
            DateTime utcDate = date.ToUniversalTime();
            // The wrapper is used only to reach the CRL and OCSP checks.
            Certificates.Certificate signingCertificate = new CertificateSignature(certificate);

            // A certificate outside its validity at the signing date, or one not matching the
            // expected certificate, ends the check at once, before any revocation or time-stamp
            // check.
            if (!certificate.IsValid(utcDate) || (expected != null && !IsIssuedBy(certificate, expected)))
            {
                string message = string.Format(Resource.InvalidSignture, Path.GetFileName(input), utcDate, signerName);
                logger.ReportException(message);
                return new Result((int)HandledException.Codes.VerificationFailedInvalidSignatureError) { SuccessState = Result.RESULT_FAIL, Message = message };
            }

            // A null configuration skips both revocation checks.
            if (configuration != null && configuration.CheckCrl)
                CheckRevocation(Resource.CheckingCRL, signingCertificate.VerifyCRL, Resource.CRLOk, Resource.CRLWarning, (int)HandledException.Codes.VerificationFailedCRLTest, signerName, results);

            if (configuration != null && configuration.CheckOcsp)
                CheckRevocation(Resource.CheckingOCSP, signingCertificate.VerifyOcsp, Resource.OCSPOk, Resource.OCSPWarning, (int)HandledException.Codes.VerificationFailedOCSPTest, signerName, results);

            // A missing time-stamp is not a failure; only a token whose imprint does not match
            // counts as one.
            if (hasTimestamp && !timestampValid)
            {
                logger.ReportWarning(string.Format(Resource.TSAError, signerName));
                results.Add(new Result((int)HandledException.Codes.VerificationFailedTSATest) { SuccessState = Result.RESULT_FAIL, Message = string.Format(Resource.TSAError, signerName) });
            }

            // Once any check has failed, only the failures are returned and no OK entry is added.
            if (results.Count > 0)
                return new Result(results);

            string valid = string.Format(Resource.ValidationOK, Path.GetFileName(input), utcDate, signerName);
            logger.ReportProgress(valid, false);
            return new Result((int)HandledException.Codes.Ok) { SuccessState = Result.RESULT_OK, Message = valid };
        }

        /// <summary>
        /// One revocation check (CRL or OCSP) in its report group; a failed check adds its code to the results.
        /// </summary>
        private void CheckRevocation(string group, Func<bool> verify, string ok, string warning, int code, string signerName, List<Result> results)
        {
            TreeLogger logger = TreeLogger.Instance;
            logger.BeginReportGroup(group);
            // The warning text goes both to the log and into the failed Result's message.
            if (verify())
            {
                logger.ReportProgress(string.Format(ok, signerName), false);
            }
            else
            {
                logger.ReportWarning(string.Format(warning, signerName));
                results.Add(new Result(code) { SuccessState = Result.RESULT_FAIL, Message = string.Format(warning, signerName) });
            }
            logger.FinalizeReportGroup(group);
        }

        private X509Certificate LoadCertificate(string certificatePath)
        {
            try
            {
                using (var stream = new FileStream(certificatePath, FileMode.Open, FileAccess.Read))
                {
                    var certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(stream);
                    // The parser returns null when the stream holds no certificate. That case and
                    // every other error are wrapped in CertificateLoadingError with the path and
                    // the cause.
                    if (certificate == null)
                        throw new InvalidDataException(certificatePath);
                    return certificate;
                }
            }
            catch (Exception e)
            {
                throw new HandledException(string.Format(Resource.ErrorLoadingCertificate, certificatePath, e.Message), e, (int)HandledException.Codes.CertificateLoadingError);
            }
        }

        private bool IsIssuedBy(X509Certificate certificate, X509Certificate issuer)
        {
            // Only the certificate itself or a certificate it directly signed is accepted. A
            // certificate two levels below the expected one does not match.
            if (certificate.Equals(issuer))
                return true;
            try
            {
                // Verify throws when the signature does not check out under the issuer's key; any
                // exception counts as not issued.
                certificate.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsDetachedSignature(string file)
        {
            // The extension is compared without regard to case, so .P7S also counts as a signature
            // file.
            return string.Equals(Path.GetExtension(file), ".p7s", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsPdf(string file)
        {
            byte[] header = new byte[pdfHeader.Length];
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                // A file shorter than the header is not a PDF.
                if (stream.Read(header, 0, header.Length) < header.Length)
                    return false;
            }
            return header.SequenceEqual(pdfHeader);
        }
    }
}
