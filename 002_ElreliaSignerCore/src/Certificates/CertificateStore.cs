/*
 * Wraps a certificate from the Windows store so it can be used for signing: ProcessCert converts
 * it to a BouncyCastle certificate, keeps the .NET original, extracts the private key when one is
 * present and readable, and builds the issuer chain that is passed to the inherited
 * BuildCertificatePath. Any failure in these steps surfaces as a HandledException with the
 * certificate-processing code.
 */
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using X509 = Org.BouncyCastle.X509;


namespace Elrelia.Signer.Core.Certificates
{
    public class CertificateStore : CertificateExportablePk
    {
        public  X509Certificate2 StoreCertificate { get; set; }

        public CertificateStore(X509Certificate2 cert) : base()
        {
            StoreCertificate = cert;
        }

        public override void ProcessCert()
        {
            try
            {
                // get Bouncy castle certificate from .NET certificate
                SigningCertificate = DotNetUtilities.FromX509Certificate(StoreCertificate);
                x509Certificate = StoreCertificate;
                if (StoreCertificate.HasPrivateKey)
                {
                    try
                    {
                        // A key that can't be converted is written to the console and left null,
                        // so processing still goes on to build the chain without a signing key.
                        Pk = DotNetUtilities.GetKeyPair(StoreCertificate.PrivateKey).Private;
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Pk = null;
                    }
                   
                }
                else
                {
                    Pk = null;
                }
                X509Chain chain = new X509Chain();
                // Revocation isn't checked, so building the chain needs no CRL or OCSP lookups.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(StoreCertificate);
                List<X509.X509Certificate> certificates = new List<X509.X509Certificate>();

                foreach (X509ChainElement item in chain.ChainElements)
                {
                    certificates.Add(DotNetUtilities.FromX509Certificate(item.Certificate));
                }

                CertificatePath = BuildCertificatePath(SigningCertificate,certificates, true);
            }
            catch(Exception e)
            {
                throw new HandledException(Resource.ErrorProcessingCertificate, e, (int)HandledException.Codes.CertificateProcessingError);
            }
        }
    }
}
