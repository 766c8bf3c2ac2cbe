/*
 * Represents a certificate kept on a token. The constructors fill in the certificate, its path and
 * the token attributes, either by reading the token through TokenHelper or from a TokenCertificate
 * that was already read. ProcessCert then creates the TokenMannager from those attributes and
 * rebuilds the path. InitToken, GetSignature and ReleaseToken all call that manager, so
 * ProcessCert must run first, or they fail on a null reference.
 */
using Elrelia.Signer.Core.Pkcs11Helper;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Core.Certificates
{
    public class CertificateToken : Certificate
    {
        public TokenAttributes tokenAttributes { get; set; }
        private TokenMannager tokenMannager;

        public CertificateToken(string certId, List<string>providers)
        {
            TokenCertificate token = TokenHelper.ReadTokenCert(certId, null, providers);
            tokenAttributes = token.TokenAttributes;
            SigningCertificate = token.Certificate;
            CertificatePath = token.CertificatePath;

        }

        public CertificateToken(TokenCertificate tokenCertificate)
        {
            try
            {
                tokenAttributes = tokenCertificate.TokenAttributes;
                SigningCertificate = tokenCertificate.Certificate;
                CertificatePath = tokenCertificate.CertificatePath;
                // A password supplied with the certificate becomes the PIN used when the manager
                // is created. Errors in this constructor are swallowed, which leaves the fields
                // unset.
                if (tokenCertificate.Password != null && tokenAttributes != null) tokenAttributes.Pin = tokenCertificate.Password;
            }
            catch
            {
                // By now nothing.
            }
        }

        public override void ProcessCert()
        {
            try
            {
                // The manager is created only once, so later calls reuse the attributes from the
                // first call, with SHA256 as the hash algorithm.
                if(tokenMannager == null) tokenMannager = new TokenMannager(tokenAttributes.LibraryPath, tokenAttributes.TokenSerial, tokenAttributes.TokenLabel, tokenAttributes.Pin, tokenAttributes.CkaLabel, tokenAttributes.CkaId, Signer.Core.Utils.HashAlgorithm.SHA256);
                // The stored path must be a List of BouncyCastle certificates, or the cast throws
                // and the error is wrapped below.
                CertificatePath = BuildCertificatePath(SigningCertificate, (List<X509Certificate>)CertificatePath, true);
               

            }
            catch (Exception e)
            {
                throw new HandledException(Resource.ErrorProcessingCertificate, e, (int)HandledException.Codes.CertificateProcessingError);
            }
        }

        
        public void InitToken()
        {
            tokenMannager.InitSession();
        }

        public Byte[] GetSignature(Byte[] data)
        {
            try
            {
                return tokenMannager.GenerateSignature(data, true, SigningCertificate, CertificatePath);
            }
            finally
            {
                // The session is released after every attempt, whether it succeeds or throws.
                ReleaseToken();
            }
           
        }

        public void ReleaseToken()
        {
            tokenMannager.ReleaseSession();
        }
    }
}
