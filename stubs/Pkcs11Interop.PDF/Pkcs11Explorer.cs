// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// Lists the tokens of one PKCS#11 library and the keys and certificates they hold. The library
    /// is loaded by the constructor and unloaded by Dispose.
    /// </summary>
    public class Pkcs11Explorer : IDisposable
    {
        private readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private IPkcs11Library library;

        public Pkcs11Explorer(string libraryPath)
        {
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        /// <summary>
        /// The initialised tokens present in the library's slots.
        /// </summary>
        public List<Token> GetTokens()
        {
            var tokens = new List<Token>();
            foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
            {
                ITokenInfo tokenInfo = slot.GetTokenInfo();
                if (tokenInfo.TokenFlags.TokenInitialized)
                    tokens.Add(new Token(slot, tokenInfo));
            }
            return tokens;
        }

        /// <summary>
        /// Reads the private keys and X.509 certificates of the token, logging in as user with the pin
        /// first when asked. Both lists are in CKA_ID order, so a key and its certificate sit at the
        /// same position when every certificate has its key.
        /// </summary>
        public void GetTokenObjects(Token token, bool login, string pin, out List<PrivateKey> privateKeys, out List<Certificate> certificates)
        {
            privateKeys = new List<PrivateKey>();
            certificates = new List<Certificate>();

            using (ISession session = token.Slot.OpenSession(SessionType.ReadOnly))
            {
                if (login)
                {
                    try
                    {
                        session.Login(CKU.CKU_USER, pin);
                    }
                    catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                    {
                        // Another session of this application holds the login.
                    }
                }
                var keySearch = new List<IObjectAttribute>
                {
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                };
                foreach (IObjectHandle handle in session.FindAllObjects(keySearch))
                {
                    var attributes = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                    privateKeys.Add(new PrivateKey(ReadId(attributes[0]), ReadLabel(attributes[1]), ReadBytes(attributes[2]), ReadBytes(attributes[3])));
                }

                var certificateSearch = new List<IObjectAttribute>
                {
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };
                foreach (IObjectHandle handle in session.FindAllObjects(certificateSearch))
                {
                    var attributes = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID, CKA.CKA_LABEL, CKA.CKA_VALUE });
                    certificates.Add(new Certificate(ReadId(attributes[0]), ReadLabel(attributes[1]), ReadBytes(attributes[2])));
                }
            }

            privateKeys = privateKeys.OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
            certificates = certificates.OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        }

        public void Dispose()
        {
            // The library stays initialised: C_Finalize would end the sessions other signers hold on it.
            library = null;
        }

        private static byte[] ReadBytes(IObjectAttribute attribute)
        {
            return attribute.CannotBeRead ? null : attribute.GetValueAsByteArray();
        }

        private static string ReadId(IObjectAttribute attribute)
        {
            byte[] id = ReadBytes(attribute);
            return id == null || id.Length == 0 ? null : ConvertUtils.BytesToHexString(id);
        }

        private static string ReadLabel(IObjectAttribute attribute)
        {
            return attribute.CannotBeRead ? null : attribute.GetValueAsString();
        }
    }
}
