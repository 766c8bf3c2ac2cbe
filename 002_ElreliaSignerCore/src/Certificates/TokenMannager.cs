/*
 * Produces a CMS SignedData over a byte array, with the RSA signature made by a PKCS#11 token. The
 * token object is created in InitSession and disposed in ReleaseSession, so GenerateSignature
 * works only between those calls. GenerateSignature digests the data and builds the signed
 * attributes. The token signs their DER encoding, and the result is wrapped with the certificates
 * into a DER ContentInfo.
 */
using Net.Pkcs11Interop.PDF;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using HashAlgorithm = Elrelia.Signer.Core.Utils.HashAlgorithm;

namespace Elrelia.Signer.Core.Certificates
{
    /// <summary>
    /// Signs binaries with the private key of a PKCS#11 token, giving a CMS SignedData. The token
    /// signature (session, login and key, through Pkcs11RsaSignature) lives from InitSession to ReleaseSession.
    /// </summary>
    public class TokenMannager
    {
        private string libraryPath;
        private string tokenSerial;
        private string tokenLabel;
        private string pin;
        private string ckaLabel;
        private string ckaId;
        private HashAlgorithm hashAlgorithm;

        /// <summary>
        /// Null before InitSession and after ReleaseSession. GenerateSignature dereferences it, so
        /// calling it then throws.
        /// </summary>
        private Pkcs11RsaSignature signature;

        public TokenMannager(string libraryPath, string tokenSerial, string tokenLabel, string pin, string ckaLabel, string ckaId, HashAlgorithm hashAlgorithm)
        {
            this.libraryPath = libraryPath;
            this.tokenSerial = tokenSerial;
            this.tokenLabel = tokenLabel;
            this.pin = pin;
            this.ckaLabel = ckaLabel;
            this.ckaId = ckaId;
            this.hashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Opens a session on the token, logs the user in and finds the key.
        /// </summary>
        public void InitSession()
        {
            // Disposes any earlier session first, so repeated InitSession calls never leave an
            // open session behind.
            ReleaseSession();
            // The hash algorithm is mapped by member name. A name missing from the library enum
            // makes Enum.Parse throw.
            signature = new Pkcs11RsaSignature(libraryPath, tokenSerial, tokenLabel, pin, ckaLabel, ckaId,
                (Net.Pkcs11Interop.PDF.HashAlgorithm)Enum.Parse(typeof(Net.Pkcs11Interop.PDF.HashAlgorithm), hashAlgorithm.ToString()));
        }

        /// <summary>
        /// CMS SignedData (DER) of data: signed attributes content-type, message-digest and signing-time,
        /// signed on the token; the content is left out when detached.
        /// </summary>
        public byte[] GenerateSignature(byte[] data, bool detached, X509Certificate cert, ICollection<X509Certificate> path)
        {
            DerObjectIdentifier hashOid = DigestUtilities.GetObjectIdentifier(hashAlgorithm.ToString());
            byte[] messageDigest = DigestUtilities.CalculateDigest(hashOid, data);

            Asn1EncodableVector signedAttributesVector = new Asn1EncodableVector();
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)));
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(messageDigest))));
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(new DerUtcTime(DateTime.UtcNow)))));
            // A DerSet orders its elements by encoding. Signing this SET's own DER encoding gives
            // the bytes a verifier rebuilds from the SignerInfo.
            DerSet signedAttributes = new DerSet(signedAttributesVector);

            // The token signs the attribute bytes, not the data. The data is bound only through
            // the message-digest attribute.
            byte[] signedDigest = signature.Sign(signedAttributes.GetDerEncoded());

            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)),
                new AlgorithmIdentifier(hashOid, DerNull.Instance),
                signedAttributes,
                new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                new DerOctetString(signedDigest),
                null);

            Asn1EncodableVector certificatesVector = new Asn1EncodableVector();
            // A null or empty path embeds only the signer certificate.
            foreach (X509Certificate c in path != null && path.Count > 0 ? path : new List<X509Certificate> { cert })
                certificatesVector.Add(X509CertificateStructure.GetInstance(c.GetEncoded()));

            SignedData signedData = new SignedData(
                new DerSet(new AlgorithmIdentifier(hashOid, DerNull.Instance)),
                new ContentInfo(CmsObjectIdentifiers.Data, detached ? null : new DerOctetString(data)),
                new DerSet(certificatesVector),
                null,
                new DerSet(signerInfo));

            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }

        /// <summary>
        /// Closes the token session; nothing happens when none is open.
        /// </summary>
        public void ReleaseSession()
        {
            // Safe when no session exists, which InitSession relies on.
            signature?.Dispose();
            signature = null;
        }
    }
}
