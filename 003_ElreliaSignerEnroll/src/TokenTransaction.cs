using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Enroll.Exceptions;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;
using HashAlgorithm = Elrelia.Signer.API.DataTransferObjects.HashAlgorithm;

namespace Elrelia.Signer.Enroll
{
    /// <summary>
    /// One piece of work on the token in a slot: the library is loaded, a read-write session is
    /// opened on the slot (a zero-based index into the slots holding a token) and logged in when a
    /// PIN is given; Dispose finalises and unloads the library.
    /// </summary>
    public class TokenTransaction : IDisposable
    {
        /// <summary>
        /// Label of the data object HasEnoughSpace writes on the token and removes again.
        /// </summary>
        public const string DummyLabel = "Enroll space check";

        // Room for a 2048-bit key pair and its certificate.
        private const int DummySize = 4096;

        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private IPkcs11Library _library;
        private Pkcs11Slot _slot;
        private readonly string _pin;

        public TokenTransaction(int slot, string library, string pin)
        {
            _pin = pin;
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, library, AppType.MultiThreaded);
            try
            {
                List<ISlot> slots = _library.GetSlotList(SlotsType.WithTokenPresent);
                if (slot < 0 || slot >= slots.Count)
                    throw new HandledException("No token in slot " + slot + ".", Code.TokenNotFound);
                _slot = new Pkcs11Slot(slots[slot]);
                if (!string.IsNullOrEmpty(pin))
                {
                    try
                    {
                        _slot.Login(CKU.CKU_USER, pin);
                    }
                    catch (Pkcs11Exception e)
                    {
                        throw new HandledException("The token refused the PIN.", Code.InvalidLogin, e);
                    }
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Throws when the token has no room for a key pair and its certificate: a dummy object of
        /// that size is written and removed again.
        /// </summary>
        public void HasEnoughSpace()
        {
            IObjectHandle dummy;
            try
            {
                dummy = _slot.Session.CreateObject(DummyTemplate(new byte[DummySize]));
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_DEVICE_MEMORY)
            {
                throw new HandledException("Not enough space on the token.", Code.NotEnoughSpace, e);
            }
            _slot.Session.DestroyObject(dummy);
        }

        /// <summary>
        /// Generates an RSA 2048 key pair labelled labelCommon (CKA_ID: the user name) on the token
        /// and gives the label with a PKCS#10 request for CN=userName, signed with the new key.
        /// </summary>
        public Dictionary<string, byte[]> CreateCsrForToken(string userName, string labelCommon)
        {
            if (!_slot.IsLoggedIn)
                throw new HandledException("The token session is not logged in.", Code.InactiveSession);

            byte[] id = Encoding.UTF8.GetBytes(userName);
            var privateKey = new List<ObjectAttribute>
            {
                new ObjectAttribute(CKA.CKA_TOKEN, true),
                new ObjectAttribute(CKA.CKA_PRIVATE, true),
                new ObjectAttribute(CKA.CKA_SENSITIVE, true),
                new ObjectAttribute(CKA.CKA_EXTRACTABLE, false),
                new ObjectAttribute(CKA.CKA_SIGN, true),
                new ObjectAttribute(CKA.CKA_DECRYPT, true),
                new ObjectAttribute(CKA.CKA_ID, id),
                new ObjectAttribute(CKA.CKA_LABEL, labelCommon)
            };
            var publicKey = new List<ObjectAttribute>
            {
                new ObjectAttribute(CKA.CKA_TOKEN, true),
                new ObjectAttribute(CKA.CKA_PRIVATE, false),
                new ObjectAttribute(CKA.CKA_ENCRYPT, true),
                new ObjectAttribute(CKA.CKA_VERIFY, true),
                new ObjectAttribute(CKA.CKA_WRAP, true),
                new ObjectAttribute((ulong)CKA.CKA_MODULUS_BITS, (ulong)2048),
                new ObjectAttribute(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }),
                new ObjectAttribute(CKA.CKA_ID, id),
                new ObjectAttribute(CKA.CKA_LABEL, labelCommon)
            };
            byte[] csr;
            _slot.GenerateAsymmetricKeyPairAndCSRTogether(CKK.CKK_RSA, privateKey, publicKey, null, _pin,
                new Hashtable { { X509Name.CN, userName } }, new Hashtable(), HashAlgorithm.SHA256, out csr);
            return new Dictionary<string, byte[]> { { labelCommon, csr } };
        }

        /// <summary>
        /// Throws when no private key on the token has the label.
        /// </summary>
        public void ExistPrivateKeyWithLabel(string label)
        {
            var search = new List<IObjectAttribute>
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, label)
            };
            if (_slot.Session.FindAllObjects(search).Count == 0)
                throw new HandledException("No private key labelled \"" + label + "\" on the token.", Code.PkNotFound);
        }

        /// <summary>
        /// Reports the class and label of each object the session sees to the TreeLogger and
        /// gives them ("CKO_CERTIFICATE Label").
        /// </summary>
        public List<string> GetObjects()
        {
            var objects = new List<string>();
            foreach (IObjectHandle handle in _slot.Session.FindAllObjects(new List<IObjectAttribute>()))
            {
                var values = _slot.Session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_LABEL });
                string line = (CKO)values[0].GetValueAsUlong() + " " + values[1].GetValueAsString();
                TreeLogger.Instance.ReportProgress(line);
                objects.Add(line);
            }
            return objects;
        }

        /// <summary>
        /// Removes the dummy objects a space check left on the token.
        /// </summary>
        public void DeleteDummyObjects()
        {
            foreach (IObjectHandle handle in _slot.Session.FindAllObjects(DummyTemplate(null)))
            {
                _slot.Session.DestroyObject(handle);
            }
        }

        public void Dispose()
        {
            if (_slot != null)
            {
                _slot.Dispose();
                _slot = null;
            }
            if (_library != null)
            {
                _library.Dispose();
                _library = null;
            }
        }

        // The dummy data object, with its value when one is given (a search template without).
        private static List<IObjectAttribute> DummyTemplate(byte[] value)
        {
            var template = new List<IObjectAttribute>
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, DummyLabel)
            };
            if (value != null)
                template.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, value));
            return template;
        }
    }
}
