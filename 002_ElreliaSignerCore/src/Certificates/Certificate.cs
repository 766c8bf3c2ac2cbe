/*
 * Holds a signing certificate and its chain, and checks them. BuildCertificatePath uses
 * BouncyCastle's PKIX builder to build a chain from a leaf up to a self-signed anchor.
 * GetIssuerCertificate takes the issuer from that chain, or downloads it through the Authority
 * Information Access extension. VerifyOcsp and VerifyCRL hand the object to OcspClient and
 * CrlClient, which call back into GetIssuerCertificate and GetAuthorityInformationAccess, so
 * SigningCertificate must be set before either check runs. Both verify methods turn any exception
 * into a logged error and a false result.
 */
using log4net;
using Elrelia.Signer.Core.Clients;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Elrelia.Signer.Core.Certificates
{
    public abstract class Certificate
    {
        public string Password { get; set; }
        /// <summary>
        /// When this comes from BuildCertificatePath the leaf is first, so element 1 is the issuer
        /// that GetIssuerCertificate returns. A null or single-element collection makes that method
        /// download the issuer instead.
        /// </summary>
        public ICollection<X509Certificate> CertificatePath { get; set; }
        public X509Certificate SigningCertificate { get; set; }
        public X509Certificate2 x509Certificate { get; set; }

        public enum AccessDescriptions
        {
            OCSP,
            CA
        }

        public abstract void ProcessCert();

        /// <summary>
        /// Returns true only when OcspClient.Verify returns without throwing, which happens only
        /// for a Good status in a correctly signed response. Revoked, unknown, network and parsing
        /// failures all land in the catch, are logged and give false, so the caller cannot tell
        /// them apart.
        /// </summary>
        public bool VerifyOcsp()
        {
            try
            {
                var ocsp = new OcspClient();
                ocsp.Verify(this);

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log.Error(Resource.OCSPError, e);
                return false;
            }
        }

        /// <summary>
        /// Same contract as VerifyOcsp: true only if every listed CRL was fetched, matched to the
        /// issuer, was not past its next update and did not list the certificate. Any exception,
        /// including a certificate with no distribution points, is logged and yields false.
        /// </summary>
        public bool VerifyCRL()
        {
            try
            {
                var crl = new CrlClient();
                crl.Verify(this);

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Log.Error(Resource.CRLError, e);
                return false;
            }
        }

        /// <summary>
        /// The certificate that issued SigningCertificate: the next one of CertificatePath, or else the
        /// one the "CA Issuers" access location serves, which must have signed SigningCertificate.
        /// </summary>
        public X509Certificate GetIssuerCertificate()
        {
            // Element 0 is the signing certificate itself, so element 1 is its issuer; for a path
            // [leaf, intermediate, root] this returns the intermediate without any network access.
            if (this.CertificatePath != null && this.CertificatePath.Count > 1)
                return this.CertificatePath.ElementAt(1);

            // The access location's general name is turned into text and used as the URL; the body
            // fetched through HttpHelper is parsed with BouncyCastle's certificate parser.
            var caIssuersURL = GetAuthorityInformationAccess(AccessDescriptions.CA).AccessLocation.Name.ToString();
            var issuer = new X509CertificateParser().ReadCertificate(HttpHelper.GetData(HttpHelper.GetInnerHtml(caIssuersURL)));
            // An exception here propagates; OcspClient and CrlClient let it bubble up to
            // VerifyOcsp or VerifyCRL, which log it and return false.
            this.SigningCertificate.Verify(issuer.GetPublicKey());
            return issuer;
        }

        /// <summary>
        /// Scans the AIA extension of SigningCertificate and returns the first access description
        /// whose method OID matches the requested kind, or null if none does. Any exception while
        /// reading the extension is rethrown as a HandledException carrying the OCSP error code,
        /// for CA lookups too.
        /// </summary>
        public AccessDescription GetAuthorityInformationAccess(AccessDescriptions accessDescriptionType)
        {
            AccessDescription authorityInformationAccess = null;
            String accessDescriptionTypeOid;

            //https://stackoverflow.com/questions/14052948/x509certificatestructure-to-get-authorityinformationaccess-in-c-sharp
            //https://stackoverflow.com/questions/1558846/verifying-a-signed-certificate-against-an-ocsp-responder-using-c-sharp/8664206#8664206

            if (accessDescriptionType == AccessDescriptions.OCSP)
            {
                // Only OCSP selects this OID; every other enum value, which here is only CA, falls
                // to the else branch.
                accessDescriptionTypeOid = "1.3.6.1.5.5.7.48.1";
            }
            else
            {
                accessDescriptionTypeOid = "1.3.6.1.5.5.7.48.2";
            }

            try
            {
                Asn1Object extValue = GetExtensionValue(this.SigningCertificate, X509Extensions.AuthorityInfoAccess.Id);
                AuthorityInformationAccess authority_info_access = AuthorityInformationAccess.GetInstance(extValue);
                var enumAccessDescription = authority_info_access.GetAccessDescriptions().GetEnumerator();
                while (enumAccessDescription.MoveNext())
                {
                    var accessDescription = (AccessDescription)enumAccessDescription.Current;
                    if (accessDescription.AccessMethod.Id == accessDescriptionTypeOid)
                    {
                        authorityInformationAccess = accessDescription;
                        // Breaking here keeps the first match when a certificate lists several
                        // locations of the same kind.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw new HandledException(Resource.ErrorAuthorityInformationAccess, e, HandledException.Errors.OCSP_AUTHORITY_INFORMATION_ACCESS);
            }

            return authorityInformationAccess;
        }

        /// <summary>
        /// BouncyCastle returns the extension value as an OCTET STRING wrapping DER bytes;
        /// GetOctets unwraps it and Asn1InputStream parses the content. A null certificate or an
        /// absent extension returns null instead of throwing.
        /// </summary>
        protected Asn1Object GetExtensionValue(X509Certificate cert, string oid)
        {
            if (cert == null)
            {
                return null;
            }

            byte[] bytes = cert.GetExtensionValue(new DerObjectIdentifier(oid))?.GetOctets();
            if (bytes == null)
            {
                return null;
            }

            Asn1InputStream aIn = new Asn1InputStream(bytes);
            return aIn.ReadObject();
        }

        /// <summary>
        /// Builds the chain from signingCertificate to a self-signed certificate among
        /// otherCertificates, leaf first, with the anchor appended only if includeRoot is set.
        /// Example: a leaf plus others [intermediate, root] gives [leaf, intermediate], or [leaf,
        /// intermediate, root] with includeRoot. The list is empty when no self-signed certificate
        /// is supplied, and the builder throws when no chain links the leaf to an anchor.
        /// </summary>
        public ICollection<X509Certificate> BuildCertificatePath(X509Certificate signingCertificate, List<X509Certificate> otherCertificates, bool includeRoot)
        {
            LogHelper.Log.Debug($"BuildCertificatePath(signingCertificate = {signingCertificate?.SubjectDN}, otherCertificates = {otherCertificates?.Count ?? 0}, includeRoot = {includeRoot})");

            if (signingCertificate == null) throw new ArgumentNullException("signingCertificate");

            List<X509Certificate> certificateList = new List<X509Certificate>();

            X509Certificate currentCertificate = signingCertificate;
            HashSet<TrustAnchor> trustAnchors = new HashSet<TrustAnchor>();

            List<X509Certificate> allCertificates = new List<X509Certificate>();

            // Check if the starting certificate is self signed, if it is then we have no path
            if (IsSelfSigned(currentCertificate))
            {
                // A self-signed start is its own anchor, so the result is either
                // [signingCertificate] or empty, and no builder runs.
                if (includeRoot) certificateList.Add(currentCertificate);
            }
            else
            {
                allCertificates.Add(currentCertificate);

                if (otherCertificates != null)
                {
                    foreach (X509Certificate otherCertificate in otherCertificates)
                    {
                        allCertificates.Add(otherCertificate);

                        if (IsSelfSigned(otherCertificate))
                        {
                            LogHelper.Log.Debug("BuildCertificatePath - " + otherCertificate.SubjectDN + " is self signed");

                            // Only self-signed certificates become trust anchors; the others stay
                            // in allCertificates, from which the builder picks intermediates.
                            trustAnchors.Add(new TrustAnchor(otherCertificate, null));
                        }
                        else
                        {
                            LogHelper.Log.Debug("BuildCertificatePath - " + otherCertificate.SubjectDN + " is NOT self signed");
                        }
                    }
                }

                if (trustAnchors.Count < 1)
                {
                    LogHelper.Log.Debug("BuildCertificatePath - No TrustAnchors Found");
                    return certificateList;
                }

                X509CertStoreSelector certSelector = new X509CertStoreSelector();
                // The selector makes the signing certificate the target that the built path must
                // end at.
                certSelector.Certificate = currentCertificate;

                PkixBuilderParameters parameters = new PkixBuilderParameters(trustAnchors, certSelector);
                parameters.AddStoreCert(CollectionUtilities.CreateStore(
                    allCertificates));
                // Revocation is not checked while building; that is left to VerifyOcsp and
                // VerifyCRL.
                parameters.IsRevocationEnabled = false;

                PkixCertPathBuilder builder = new PkixCertPathBuilder();
                PkixCertPathBuilderResult result = builder.Build(parameters);

                // CertPath lists the target first and leaves out the trust anchor, hence the
                // separate append below.
                foreach (X509Certificate certificate in result.CertPath.Certificates) certificateList.Add(certificate);

                if (includeRoot) certificateList.Add(result.TrustAnchor.TrustedCert);
            }

            return certificateList;
        }

        /// <summary>
        /// Tests whether the certificate's own public key verifies its signature. BouncyCastle
        /// reports a mismatch as InvalidKeyException, which yields false; any other exception type
        /// propagates to the caller.
        /// </summary>
        private bool IsSelfSigned(X509Certificate certificate)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");
            try
            {
#pragma warning disable 0618
                certificate.Verify(certificate.GetPublicKey());
                return true;
#pragma warning restore 0618
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException ex)
            {
                return false;
            }
        }
    }
}
