// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// iText external signature made with an RSA private key on a PKCS#11 token. The constructor loads
    /// the library, opens a session on the token (found by serial number and label), logs in and finds
    /// the key (by CKA_LABEL and CKA_ID); Dispose logs out and unloads the library.
    /// </summary>
    public class Pkcs11RsaSignature : IExternalSignature, IDisposable
    {
        private readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private readonly HashAlgorithm hashAlgorithm;
        private IPkcs11Library library;
        private ISession session;
        private IObjectHandle privateKey;

        public Pkcs11RsaSignature(string libraryPath, string tokenSerial, string tokenLabel, string pin, string ckaLabel, string ckaId, HashAlgorithm hashAlgorithm)
        {
            this.hashAlgorithm = hashAlgorithm;
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
            try
            {
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(x =>
                {
                    ITokenInfo tokenInfo = x.GetTokenInfo();
                    return (tokenSerial == null || tokenInfo.SerialNumber == tokenSerial) && (tokenLabel == null || tokenInfo.Label == tokenLabel);
                });
                if (slot == null)
                    throw new Exception("Token with serial '" + tokenSerial + "' and label '" + tokenLabel + "' not found");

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
                    throw new Exception("Private key with label '" + ckaLabel + "' and id '" + ckaId + "' not found");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The hash name iText expects (DigestAlgorithms).
        /// </summary>
        public string GetHashAlgorithm()
        {
            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    return DigestAlgorithms.Sha1;
                case HashAlgorithm.SHA384:
                    return DigestAlgorithms.Sha384;
                case HashAlgorithm.SHA512:
                    return DigestAlgorithms.Sha512;
                default:
                    return DigestAlgorithms.Sha256;
            }
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        /// <summary>
        /// Hashes the message and signs it with PKCS#1 v1.5 on the token.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            CKM mechanism;
            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    mechanism = CKM.CKM_SHA1_RSA_PKCS;
                    break;
                case HashAlgorithm.SHA384:
                    mechanism = CKM.CKM_SHA384_RSA_PKCS;
                    break;
                case HashAlgorithm.SHA512:
                    mechanism = CKM.CKM_SHA512_RSA_PKCS;
                    break;
                default:
                    mechanism = CKM.CKM_SHA256_RSA_PKCS;
                    break;
            }
            return session.Sign(factories.MechanismFactory.Create(mechanism), privateKey, message);
        }

        public void Dispose()
        {
            if (session != null)
            {
                // Closing the last session of the token logs the user out.
                session.Dispose();
                session = null;
            }
            // The library stays initialised: C_Finalize would end the sessions other signers hold on it.
            library = null;
        }
    }
}
