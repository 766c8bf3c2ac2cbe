/*
 * Asks the certificate's OCSP responder for the revocation status of its signing certificate.
 * Verify builds a request with a nonce for the signing certificate's serial under its issuer and
 * posts it to the URL from the Authority Information Access extension. ProcessOcspResponse then
 * checks, in turn, the response status, the response signature, the single response's certificate
 * ID and finally the status itself. Each check throws a HandledException with its own error code,
 * so Verify returns normally only when the responder reports Good.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Asn1;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;

namespace Elrelia.Signer.Core.Clients
{
    public class OcspClient
    {
        public enum CertificateStatus
        {
            /// <summary>
            /// A status value for GOOD
            /// </summary>
            Good = 0,
            /// <summary>
            /// A status value for REVOKED
            /// </summary>
            Revoked = 1,
            /// <summary>
            /// A status value for UNKNOWN
            /// </summary>
            Unknown = 2
        };

        public void Verify(Elrelia.Signer.Core.Certificates.Certificate cert)
        {
            var signerCert = cert.SigningCertificate;
            // The OCSP URL comes from the signing certificate's AIA. The issuer comes from the
            // path or from a download, and both the request and every response check depend on it.
            var url = cert.GetAuthorityInformationAccess(Elrelia.Signer.Core.Certificates.Certificate.AccessDescriptions.OCSP).AccessLocation.Name.ToString();
            var issuerCert = cert.GetIssuerCertificate();

            OcspReq request;
            byte[] answer;

            request = GenerateOcspRequest(issuerCert, signerCert.SerialNumber);

            answer = HttpHelper.PostData(url, request.GetEncoded(), "application/ocsp-request", "application/ocsp-response");
            ProcessOcspResponse(signerCert, issuerCert, answer);
        }

        private void ProcessOcspResponse(X509Certificate signerCert, X509Certificate issuerCert, byte[] binaryResp)
        {
            var ocspResp = new OcspResp(binaryResp);
            ValidateResponse(ocspResp, issuerCert);
            // ValidateResponse has already thrown for every status except Successful, so the basic
            // response object is only read after success.
            var basicResp = (BasicOcspResp)ocspResp.GetResponseObject();
            VerifyResponseSignature(basicResp, issuerCert);

            if (basicResp.Responses.Length == 1)
            {
                var singleResp = basicResp.Responses[0];
                // The ID is checked before the status, so a Good answer about another certificate
                // is not accepted.
                ValidateCertificateId(issuerCert, signerCert, singleResp.GetCertID());
                object certificateStatus = singleResp.GetCertStatus();
                // In BouncyCastle, CertificateStatus.Good is a null reference and GetCertStatus
                // returns null for a good certificate, so this comparison is in effect a null
                // check.
                if (certificateStatus == Org.BouncyCastle.Ocsp.CertificateStatus.Good)
                {
                    return;
                }
                else if (certificateStatus is RevokedStatus)
                {
                    throw new HandledException("Revoked certificate", HandledException.Errors.OCSP_CERT_REVOKED);
                }
                else if (certificateStatus is Org.BouncyCastle.Ocsp.UnknownStatus)
                {
                    throw new HandledException("Unknown certificate status", HandledException.Errors.OCSP_CERT_UNKNOWN);
                }
            }

            // Not one single response, or a status that is none of the above: the certificate's status was not given.
            throw new HandledException(Resource.ErrorOCSPServer + " - No status for the certificate in response", HandledException.Errors.OCSP_SERIAL_MISMATCH);
        }

        /// <summary>
        /// Maps the OCSP response status to a HandledException with a matching error code. Only
        /// Successful returns; any value outside the known set throws with the numeric status in
        /// the message.
        /// </summary>
        private void ValidateResponse(OcspResp r, X509Certificate issuerCert)
        {
            switch (r.Status)
            {
                case OcspRespStatus.InternalError:
                    throw new HandledException(Resource.ErrorOCSPServer, HandledException.Errors.OCSP_ERROR_500);
                case OcspRespStatus.MalformedRequest:
                    throw new HandledException(Resource.ErrorOCSPServer + " - Your request is not in the RFC 2560 standard", HandledException.Errors.OCSP_ERROR_400);
                case OcspRespStatus.SigRequired:
                    throw new HandledException(Resource.ErrorOCSPServer + " - Your request is not signed", HandledException.Errors.OCSP_ERROR_401);
                case OcspRespStatus.TryLater:
                    throw new HandledException(Resource.ErrorOCSPServer + " - Server is too busy", HandledException.Errors.OCSP_ERROR_503);
                case OcspRespStatus.Unauthorized:
                    throw new HandledException(Resource.ErrorOCSPServer + " - Server can not authenticate", HandledException.Errors.OCSP_ERROR_502);
                case OcspRespStatus.Successful:
                    break;
                default:
                    throw new HandledException(Resource.ErrorOCSPServer + " - Unknown response code (int: " + r.Status + ")", HandledException.Errors.OCSP_ERROR_UNKNOWN);
            }
        }

        /// <summary>
        /// Accepts the response if the issuer signed it directly; otherwise it looks for a
        /// delegated responder among the certificates embedded in the response. A candidate is
        /// skipped when it did not sign the response or lacks the OCSP-signing extended key usage.
        /// The first candidate passing both must also be issued by the issuer and be valid now; if
        /// either check throws, the whole method fails instead of trying the next candidate. No
        /// match ends in the final throw.
        /// </summary>
        private void VerifyResponseSignature(BasicOcspResp basicResp, X509Certificate issuerCert)
        {
            try
            {
                if (basicResp.Verify(issuerCert.GetPublicKey()))
                {
                    return;
                }

                X509Certificate[] certs = basicResp.GetCerts();
                if (certs != null)
                {
                    foreach (X509Certificate responderCert in certs)
                    {
                        if (!basicResp.Verify(responderCert.GetPublicKey())) continue;

                        var eku = responderCert.GetExtendedKeyUsage();
                        if (eku == null || !eku.Contains(KeyPurposeID.IdKPOcspSigning)) continue;

                        responderCert.Verify(issuerCert.GetPublicKey());
                        responderCert.CheckValidity();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                throw new HandledException(Resource.ErrorOCSPServer + " - Invalid response signature", e, HandledException.Errors.OCSP_ISSUER_MISMATCH);
            }

            throw new HandledException(Resource.ErrorOCSPServer + " - Invalid response signature", HandledException.Errors.OCSP_ISSUER_MISMATCH);
        }

        /// <summary>
        /// Rebuilds the expected ID with SHA-1 from the issuer and the end-entity serial. It
        /// compares the serial and the issuer-name hash with the responder's ID, and a mismatch in
        /// either throws with its own error code.
        /// </summary>
        private void ValidateCertificateId(X509Certificate issuerCert, X509Certificate eeCert, CertificateID certificateId)
        {
            var ownCertificateId = new CertificateID(CertificateID.HashSha1, issuerCert, eeCert.SerialNumber);
            if (!ownCertificateId.SerialNumber.Equals(certificateId.SerialNumber))
            {
                throw new HandledException(Resource.ErrorOCSPServer + " - Invalid certificate ID in response", HandledException.Errors.OCSP_SERIAL_MISMATCH);
            }

            //Verify that issuer is the same in certificate in our request and the response
            if (!Arrays.AreEqual(ownCertificateId.GetIssuerNameHash(), certificateId.GetIssuerNameHash()))
            {
                throw new HandledException(Resource.ErrorOCSPServer + " - Invalid certificate Issuer in response", HandledException.Errors.OCSP_ISSUER_MISMATCH);
            }
        }


        private OcspReq GenerateOcspRequest(X509Certificate issuerCert, BigInteger serialNumber)
        {
            // The ID hashes the issuer with SHA-1, the same way ValidateCertificateId rebuilds it
            // for comparison.
            var certificateId = new CertificateID(CertificateID.HashSha1, issuerCert, serialNumber);

            var oids = new System.Collections.Generic.List<DerObjectIdentifier>();
            var values = new System.Collections.Generic.List<X509Extension>();
            var ocspGenerator = new OcspReqGenerator();
            Asn1OctetString nonceAsn = new DerOctetString(CreateNonce());
            // X509Extensions pairs oids and values by position, so this nonce OID at index 0
            // matches the nonce extension added to values below; that extension is marked
            // critical.
            oids.Add(OcspObjectIdentifiers.PkixOcspNonce);


            X509Extension nonceExt = new X509Extension(true, nonceAsn);
            ocspGenerator.AddRequest(certificateId);
            values.Add(nonceExt);
            ocspGenerator.SetRequestExtensions(new X509Extensions(oids, values));

            return ocspGenerator.Generate();
        }

        /// <summary>
        /// Produces a 20-byte SHA-1 digest of the local time formatted as text, which becomes the
        /// request nonce.
        /// </summary>
        private byte[] CreateNonce()
        {
            SHA1 sha = SHA1.Create();
            String nonce = DateTime.Now.ToString();
            byte[] ChallengeData = System.Text.Encoding.ASCII.GetBytes(nonce);
            return sha.ComputeHash(ChallengeData);
        }
    }
}
