using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using HashAlgorithm = Elrelia.Signer.Core.Utils.HashAlgorithm;

namespace Elrelia.Signer.Core.Certificates
{
    /// <summary>
    /// Signs binaries with the private key of a PKCS#11 token, giving a CMS SignedData. The session
    /// (library, token session, login and key) lives from InitSession to ReleaseSession.
    /// </summary>
    public class TokenMannager
    {
        private readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private string libraryPath;
        private string tokenSerial;
        private string tokenLabel;
        private string pin;
        private string ckaLabel;
        private string ckaId;
        private HashAlgorithm hashAlgorithm;

        private IPkcs11Library library;
        private ISession session;
        private IObjectHandle privateKey;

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
        /// Loads the library, opens a session on the token, logs the user in and finds the key.
        /// </summary>
        public void InitSession()
        {
            ReleaseSession();
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
            try
            {
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(x =>
                    x.GetTokenInfo().SerialNumber == tokenSerial && (tokenLabel == null || x.GetTokenInfo().Label == tokenLabel));
                if (slot == null)
                    throw new Exception("Token " + tokenSerial + " not found in " + libraryPath);

                session = slot.OpenSession(SessionType.ReadOnly);
                try
                {
                    session.Login(CKU.CKU_USER, pin);
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    // Another session of this application holds the login.
                }

                var search = new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) };
                if (ckaLabel != null)
                    search.Add(factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel));
                if (ckaId != null)
                    search.Add(factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ConvertUtils.HexStringToBytes(ckaId)));
                privateKey = session.FindAllObjects(search).FirstOrDefault();
                if (privateKey == null)
                    throw new Exception("Private key " + ckaLabel + " (" + ckaId + ") not found on token " + tokenSerial);
            }
            catch
            {
                ReleaseSession();
                throw;
            }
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
            DerSet signedAttributes = new DerSet(signedAttributesVector);

            byte[] signedDigest = session.Sign(factories.MechanismFactory.Create(GetMechanism()), privateKey, signedAttributes.GetDerEncoded());

            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber)),
                new AlgorithmIdentifier(hashOid, DerNull.Instance),
                signedAttributes,
                new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                new DerOctetString(signedDigest),
                null);

            Asn1EncodableVector certificatesVector = new Asn1EncodableVector();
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
        /// Logs out, closes the session and unloads the library; nothing happens when none is open.
        /// </summary>
        public void ReleaseSession()
        {
            if (session != null)
            {
                // Closing the last session of the token logs the user out.
                session.Dispose();
                session = null;
            }
            privateKey = null;
            // The library stays initialised: C_Finalize would end the sessions other signers hold on it.
            library = null;
        }

        private CKM GetMechanism()
        {
            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    return CKM.CKM_SHA1_RSA_PKCS;
                case HashAlgorithm.SHA384:
                    return CKM.CKM_SHA384_RSA_PKCS;
                case HashAlgorithm.SHA512:
                    return CKM.CKM_SHA512_RSA_PKCS;
                case HashAlgorithm.MD5:
                    return CKM.CKM_MD5_RSA_PKCS;
                default:
                    return CKM.CKM_SHA256_RSA_PKCS;
            }
        }
    }
}
