/*
 * Signs one or several documents with a certificate on a thread-pool task, reporting progress
 * through the shared TreeLogger and returning Result objects instead of throwing. Each run first
 * checks the certificate's revocation status in BuildCertificateProcess, which yields one result
 * for CRL and one for OCSP. It then signs each file through SignFileProcess, using the signer that
 * SignerFactory picks. Logger groups are opened and closed by caption in nested order. In both
 * public methods, SignatureFactory.CloseSigners runs in a finally block after the signing step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Signatures;
using Elrelia.Signer.Core.Signers;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;


namespace Elrelia.Signer.Core
{
    public class SignWorker
    {
        /// <summary>
        /// Returns a Result built from the step results in order: the CRL result, the OCSP result,
        /// then the signing result. Example: with CRL checks disabled, OCSP good and signing
        /// successful, the list holds a skipped-CRL warning, an OCSP OK and an Ok signing entry.
        /// When signatureData is null, the settings file is loaded inside the task.
        /// </summary>
        public async Task<Result> Sign(string input, string output, Certificate cert, Configuration signatureData = null)
        {
            return await Task.Run(() =>
            {
                TreeLogger logger = TreeLogger.Instance;
                signatureData = signatureData ?? Configuration.Load();
                var caption = string.Format(Resource.SignStart, input == null ? "<empty>" : input);
                logger.BeginReportGroup(caption);
                List<Result> process;

                try
                {
                    process = BuildCertificateProcess(cert, signatureData);
                }
                catch (Exception e)
                {
                    // Any failure here, including a HandledException, is reported with
                    // UnhandledErrorCode. The early return skips signing entirely.
                    process = new List<Result> { new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e } };
                    logger.ReportException(e);
                    // No signing with a certificate that failed; closing the caption closes the groups left open under it.
                    logger.FinalizeReportGroup(caption);
                    return new Result(process);
                }
                
                Result sign;

                try
                {
                    // The revocation results are not inspected here, so warnings and failed checks
                    // still lead to signing.
                    SignFileProcess(input, output, cert, signatureData);
                    sign = new Result((int)HandledException.Codes.Ok) { SuccessState = Result.RESULT_OK, Message = "Ok", HandledException = null };
                }
                catch (HandledException he)
                {
                    // A HandledException keeps its own Code; any other exception is mapped to
                    // UnhandledErrorCode in the next catch.
                    sign = new Result(he.Code) { SuccessState = Result.RESULT_FAIL, Message = he.Message, HandledException = he };

                    logger.ReportException(he);
                }
                catch (Exception e)
                {
                    sign = new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e };

                    logger.ReportException(e);
                }
                finally
                {
                    // Runs on success and failure alike, so the group opened above is closed and
                    // the signers are released before the result is returned.
                    logger.FinalizeReportGroup(caption);
                    SignatureFactory.CloseSigners();
                }

                process.Add(sign);
                return new Result(process);
            });
        }

        /// <summary>
        /// Returns one result per input file, in input order. Each file's success or failure is
        /// caught separately, so one bad file does not stop the rest. If the certificate check
        /// throws, the list holds just that one failure and no file is signed.
        /// </summary>
        public async Task<List<Result>> SignMultiple(List<string> inputs, Certificate cert, Configuration signatureData = null, string outputDirectory = null)
        {
            return await Task.Run(() =>
            {
                List<Result> results = new List<Result>();
                TreeLogger logger = TreeLogger.Instance;
                signatureData = signatureData ?? Configuration.Load();
                string caption = string.Format(Resource.MultipleSign, inputs.Count);
                logger.BeginReportGroup(caption);

                try
                {
                    List<Result> process = BuildCertificateProcess(cert, signatureData);

                    foreach (var input in inputs)
                    {
                        Result fileResult;

                        try
                        {
                            string output;

                            // With no outputDirectory, the output path is derived from the input
                            // path, the "signed" name and the configured Suffix. Otherwise the
                            // suffixed file name is relocated into outputDirectory.
                            if (outputDirectory == null)
                                output = FileHelper.GetPrependedDirectoryPath(input, "signed", signatureData.Suffix);
                            else
                                output = FileHelper.GetRelocatedFilePath(FileHelper.GetPrependedFilePath(input, signatureData.Suffix), outputDirectory);

                            SignFileProcess(input, output, cert, signatureData);
                            fileResult = new Result((int)HandledException.Codes.Ok) { SuccessState = Result.RESULT_OK, Message = "Ok" };
                        }
                        catch (HandledException e)
                        {
                            fileResult = new Result(e.Code) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e };

                            logger.ReportException(e);
                        }
                        catch (Exception e)
                        {
                            fileResult = new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e };

                            logger.ReportException(e);
                        }

                        results.Add(fileResult);
                    }
                }
                catch (HandledException e)
                {
                    Result exceptionConstructedResult = new Result(e.Code) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e };
                    results.Add(exceptionConstructedResult);
                    logger.ReportException(e);
                }
                catch (Exception e)
                {
                    Result exceptionConstructedResult = new Result((int)HandledException.Codes.UnhandledErrorCode) { SuccessState = Result.RESULT_FAIL, Message = e.Message, HandledException = e };
                    results.Add(exceptionConstructedResult);
                    logger.ReportException(e);
                }
                finally
                {
                    logger.FinalizeReportGroup(caption);
                    // Runs once after the whole batch, not after each file.
                    SignatureFactory.CloseSigners();
                }

                return results;
            });
        }

        /// <summary>
        /// Procesa el certificado utilizado para firmar en lo referente a revocaciones.
        /// </summary>
        private List<Result> BuildCertificateProcess(Certificate cert, Configuration signatureData = null)
        {
            // Adds exactly one result for CRL and one for OCSP, in that order, whether each check
            // is enabled or not. A failed verification becomes a warning, and an exception inside
            // a check becomes a failure; neither stops the method. Only an exception from
            // ProcessCert escapes to the caller. Both callers pass settings already loaded, so
            // signatureData is not null here.
            List<Result> results = new List<Result>();
            TreeLogger logger = TreeLogger.Instance;

            logger.BeginReportGroup(Resource.CheckingCertificate);
            // Runs before either check and outside their try blocks, so an exception here aborts
            // the whole process.
            cert.ProcessCert();

            if (signatureData.CheckCrl)
            {
                logger.BeginReportGroup(Resource.CheckingCRL);

                try
                {
                    if (cert.VerifyCRL())
                    {
                        logger.ReportProgress(Resource.CRLOk, false);
                        results.Add(new Result((int)HandledException.Codes.Ok) { SuccessState = Result.RESULT_OK, Message = "OK" });
                    }
                    else
                    {
                        logger.ReportProgress(Resource.CRLWarning, false);
                        results.Add(new Result((int)HandledException.Codes.CRLVerificationFailedWarning) { SuccessState = Result.RESULT_WARNING, Message = "Warning. CRL verification failed, but the sign process was allowed to proceed." });
                    }
                }
                catch (Exception ex)
                {
                    logger.ReportProgress(Resource.CRLError, false);
                    // Recorded as a failure, yet the method goes on to OCSP, and the caller still
                    // signs.
                    results.Add(new Result((int)HandledException.Codes.CRLVerificationFailedError) { SuccessState = Result.RESULT_FAIL, Message = "Fatal error on CRL verification. The sign process was allowed to proceed.", HandledException = ex });
                }

                logger.FinalizeReportGroup(Resource.CheckingCRL);
            }
            else
            {
                // A disabled check still adds a warning entry, so the result list keeps its fixed
                // two-entry shape.
                logger.ReportProgress(string.Format(Resource.SkippedValidationMessage, "CRL."), false);
                results.Add(new Result((int)HandledException.Codes.CRLVerificationSkippedWarning) { SuccessState = Result.RESULT_WARNING, Message = "CRL verification was disabled." });
            }

            if (signatureData.CheckOcsp)
            {
                logger.BeginReportGroup(Resource.CheckingOCSP);

                try
                {
                    if (cert.VerifyOcsp())
                    {
                        logger.ReportProgress(Resource.OCSPOk, false);
                        results.Add(new Result((int)HandledException.Codes.Ok) { SuccessState = Result.RESULT_OK, Message = "OK" });
                    }
                    else
                    {
                        logger.ReportWarning(Resource.OCSPWarning);
                        results.Add(new Result((int)HandledException.Codes.OCSPVerificationFailedWarning) { SuccessState = Result.RESULT_WARNING, Message = "Warning. OCSP verification failed, but the sign process was allowed to proceed." });
                    }
                }
                catch (Exception ex)
                {
                    logger.ReportProgress(Resource.OCSPError, false);
                    results.Add(new Result((int)HandledException.Codes.OCSPVerificationFailedError) { SuccessState = Result.RESULT_FAIL, Message = "Fatal error on OCSP verification. The sign process was allowed to proceed.", HandledException = ex });
                }

                logger.FinalizeReportGroup(Resource.CheckingOCSP);
            }
            else
            {
                logger.ReportProgress(string.Format(Resource.SkippedValidationMessage, "OCSP."), false);
                results.Add(new Result((int)HandledException.Codes.OCSPVerificationSkippedWarning) { SuccessState = Result.RESULT_WARNING, Message = "OCSP verification was disabled." });
            }

            // Reported as OK even when the checks above warned or failed; those outcomes appear
            // only in the result list.
            logger.ReportProgress(Resource.CertificateOK, false);
            logger.FinalizeReportGroup(Resource.CheckingCertificate);

            return results;
        }

        /// <summary>
        /// Opens a group with the same caption text that Sign opens around it, then a nested
        /// SigningDocument group. It hands the settings to the signer that SignerFactory chooses
        /// from the input and output paths. Exceptions are rethrown to the caller, which turns them
        /// into Results. The finally block closes the caption group either way, while the
        /// SigningDocument group is closed only on success.
        /// </summary>
        private void SignFileProcess(string input, string output, Certificate cert, Configuration signatureData = null)
        {
            var logger = TreeLogger.Instance;
            var caption = string.Format(Resource.SignStart, input == null ? "<empty>" : input);

            try
            {
                logger.BeginReportGroup(caption);

                Signers.Signer signer = SignerFactory.getSigner(input, output, cert);
                logger.BeginReportGroup(Resource.SigningDocument);
                signer.Sign(signatureData);

                logger.ReportProgress(Resource.Done, false);
                logger.FinalizeReportGroup(Resource.SigningDocument);
            }
            catch (HandledException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                logger.FinalizeReportGroup(caption);
            }
        }
    }
}
