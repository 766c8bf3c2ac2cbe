/*
 * An exception that carries an integer failure code from Codes beside its message, so callers can
 * tell kinds of failure apart. Errors gives some of those codes the names an OCSP client uses.
 * GetMessages joins this exception's message with those of the HandledException instances nested
 * inside it.
 */
using System;

namespace Elrelia.Signer.Core
{
    public class HandledException : Exception
    {
        /// <summary>
        /// Typed int rather than Codes, so any integer can be stored. The two constructors without
        /// a code leave it at Ok (0), even though an exception is being raised.
        /// </summary>
        public int Code { get; set; } = (int)Codes.Ok;

        /// <summary>
        /// Apart from the negative values, codes fall in blocks by ten-thousands: signer 1xxxx,
        /// certificate 2xxxx, token 3xxxx, OCSP 4xxxx, TSA 5xxxx, CRL 6xxxx, file 8000x and
        /// verification 9xxxx.
        /// </summary>
        public enum Codes
        {
            Compounded = -9999,

            UnhandledErrorCode = -1000,

            Ok = 0,

            SignerGenericError = 10000,
            SignerMissingCertificateError = 10001,
            SignerUploadFailed = 10002,
            SignerRestrictionLevelError = 10003,
            SignerInvalidWatermarkError = 10004,

            CertificateGenericError = 20000,
            CertificateAuthorityInformationAccessError = 20001,
            CertificateLoadingError = 20002,
            CertificateProcessingError = 20003,

            TokenGenericError = 30000,
            TokenMissingDLLError = 30001,
            TokenAttributesNotFoundError = 30002,
            TokenNotFoundError = 30003,
            TokenPrivateKeyNotFoundError = 30004,
            TokenPrivateKeyOverlapError = 30005,
            TokenMissingObjectError = 30006,

            OCSPGenericError = 40000,
            OCSPRevokedCertificateError = 40001,
            OCSPUnknownCertificateStatusError = 40002,
            OCSPServerError = 40003,
            OCSPServerRFCError = 40004,
            OCSPServerUnsignedError = 40005,
            OCSPServerDoSError = 40006,
            OCSPServerAuthenticationError = 40007,
            OCSPServerUnknownResponseError = 40008,
            OCSPInvalidCertificateIDError = 40010,
            OCSPInvalidIssuerError = 40011,
            OCSPVerificationFailedWarning = 40012,
            OCSPVerificationFailedError = 40013,
            OCSPVerificationSkippedWarning = 40014,

            TSAGenericError = 50000,
            TSAUrlError = 50001,
            TSAConnectionError = 50002,

            CRLGenericError = 60000,
            CRLVerificationFailedWarning = 60001,
            CRLVerificationFailedError = 60002,
            CRLVerificationSkippedWarning = 60003,

            FileMissingError = 80001,
            FileInaccessibleError = 80002,
            RemoteFileUploadError = 80003,
            RemoteFileUnreachableError = 80004,

            VerificationGenericError = 80000,
            VerificationFailedNoSignatureError = 90001,
            VerificationFailedIntegrityError = 90002,
            VerificationFailedInvalidSignatureError = 90003,
            VerificationFailedCRLTest = 99001,
            VerificationFailedOCSPTest = 99002,
            VerificationFailedTSATest = 99003,
            VerificationFailedSignatureTest = 99004
        }

        /// <summary>
        /// The OCSP codes by the names the OCSP client uses; the values are those of Codes.
        /// </summary>
        public static class Errors
        {
            /// <summary>
            /// These are compile-time constants taken from Codes, so code that uses either name
            /// gets the same number. This first one is the certificate-block value 20001, not a
            /// 4xxxx OCSP code.
            /// </summary>
            public const int OCSP_AUTHORITY_INFORMATION_ACCESS = (int)Codes.CertificateAuthorityInformationAccessError;
            public const int OCSP_CERT_REVOKED = (int)Codes.OCSPRevokedCertificateError;
            public const int OCSP_CERT_UNKNOWN = (int)Codes.OCSPUnknownCertificateStatusError;
            public const int OCSP_ERROR_500 = (int)Codes.OCSPServerError;
            public const int OCSP_ERROR_400 = (int)Codes.OCSPServerRFCError;
            public const int OCSP_ERROR_401 = (int)Codes.OCSPServerUnsignedError;
            public const int OCSP_ERROR_503 = (int)Codes.OCSPServerDoSError;
            public const int OCSP_ERROR_502 = (int)Codes.OCSPServerAuthenticationError;
            public const int OCSP_ERROR_UNKNOWN = (int)Codes.OCSPServerUnknownResponseError;
            public const int OCSP_SERIAL_MISMATCH = (int)Codes.OCSPInvalidCertificateIDError;
            public const int OCSP_ISSUER_MISMATCH = (int)Codes.OCSPInvalidIssuerError;
        }

        public HandledException(string Message)
            : base(Message)
        {
        }

        public HandledException(string Message, Exception innerException)
            : base(Message, innerException)
        {
        }

        /// <summary>
        /// Message and code are set together here; the inner-exception overload below adds the
        /// cause.
        /// </summary>
        public HandledException(string Message, int code)
            : base(Message)
        {
            this.Code = code;
        }

        public HandledException(string Message, Exception innerException, int code)
            : base(Message, innerException)
        {
            this.Code = code;
        }

        /// <summary>
        /// Recurses down InnerException only while each link is a HandledException, joining
        /// messages with " - ". For example, outer "A" wrapping HandledException "B", which wraps
        /// an IOException "C", yields "A - B". The chain stops at the first exception of any other
        /// type, and that exception's message is left out.
        /// </summary>
        public string GetMessages()
        {
            var retval = this.Message;

            // A null InnerException fails this type test, so a lone exception returns just its own
            // Message.
            if (this.InnerException is HandledException)
            {
                retval += " - " + ((HandledException)this.InnerException).GetMessages();
            }

            return retval;
        }
    }
}
