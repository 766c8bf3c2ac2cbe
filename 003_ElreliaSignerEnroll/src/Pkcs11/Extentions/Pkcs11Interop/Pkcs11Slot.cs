using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using HashAlgorithm = Elrelia.Signer.API.DataTransferObjects.HashAlgorithm;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// A slot of a Pkcs11Library. The first call opens a read-write session, which Login logs in
    /// and which is kept for the later calls until the library is disposed.
    /// </summary>
    public class Pkcs11Slot
    {
        // Key pair generation mechanisms and the key types they generate.
        private static readonly Dictionary<CKM, CKK> KeyPairMechanisms = new Dictionary<CKM, CKK>
        {
            { CKM.CKM_RSA_PKCS_KEY_PAIR_GEN, CKK.CKK_RSA },
            { CKM.CKM_DSA_KEY_PAIR_GEN, CKK.CKK_DSA },
            { CKM.CKM_EC_KEY_PAIR_GEN, CKK.CKK_EC }
        };

        // Signature mechanism and BouncyCastle algorithm name by hash algorithm.
        private static readonly Dictionary<HashAlgorithm, Tuple<CKM, string>> Signatures = new Dictionary<HashAlgorithm, Tuple<CKM, string>>
        {
            { HashAlgorithm.SHA1, Tuple.Create(CKM.CKM_SHA1_RSA_PKCS, "SHA1WITHRSA") },
            { HashAlgorithm.SHA256, Tuple.Create(CKM.CKM_SHA256_RSA_PKCS, "SHA256WITHRSA") },
            { HashAlgorithm.SHA384, Tuple.Create(CKM.CKM_SHA384_RSA_PKCS, "SHA384WITHRSA") },
            { HashAlgorithm.SHA512, Tuple.Create(CKM.CKM_SHA512_RSA_PKCS, "SHA512WITHRSA") },
            { HashAlgorithm.MD5, Tuple.Create(CKM.CKM_MD5_RSA_PKCS, "MD5WITHRSA") }
        };

        // Subject attributes in the order they are written in a request; any other follows them.
        private static readonly DerObjectIdentifier[] NameOrder = { X509Name.C, X509Name.O, X509Name.OU, X509Name.T, X509Name.SerialNumber, X509Name.CN };

        private readonly ISlot _slot;
        private ISession _session;
        private List<CKM> _mechanisms = new List<CKM>();

        internal Pkcs11Slot(ISlot slot)
        {
            _slot = slot;
            SlotInfo = slot.GetSlotInfo();
        }

        public ISlotInfo SlotInfo { get; private set; }

        /// <summary>
        /// True once the library this slot came from was disposed.
        /// </summary>
        public bool isDisposed { get; private set; }

        internal ISession Session
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
                if (_session == null)
                    _session = _slot.OpenSession(SessionType.ReadWrite);
                return _session;
            }
        }

        internal bool IsLoggedIn
        {
            get { return Session.GetSessionInfo().State == CKS.CKS_RW_USER_FUNCTIONS; }
        }

        /// <summary>
        /// Reads the mechanism list of the token again.
        /// </summary>
        public void Reload()
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
            _mechanisms = _slot.GetMechanismList();
        }

        /// <summary>
        /// The key types whose key pairs the token generates, by the mechanisms read by Reload.
        /// </summary>
        public List<CKK> GetGeneratableAsymmetricKeyTypes()
        {
            return _mechanisms
                .Where(x => KeyPairMechanisms.ContainsKey(x) && _slot.GetMechanismInfo(x).MechanismFlags.GenerateKeyPair)
                .Select(x => KeyPairMechanisms[x])
                .ToList();
        }

        /// <summary>
        /// Logs the session in; throws Pkcs11Exception when the token refuses the PIN.
        /// </summary>
        public void Login(CKU userType, string pin)
        {
            Session.Login(userType, pin);
        }

        public void CreateObject(List<ObjectAttribute> template)
        {
            Session.CreateObject(ToPkcs11(template));
        }

        /// <summary>
        /// Logs in with the password unless the session is logged in already, generates the key
        /// pair on the token (mechanism null: the default one of the key type) and gives a PKCS#10
        /// request for its public key with the subject (X509Name OID to value, empty values left
        /// out) and the subject alternative names (GeneralName tag to value), signed on the token
        /// with the hash algorithm. Requests are signed with RSA keys only: for another key type
        /// nothing is generated and pkcs10 is null.
        /// </summary>
        public void GenerateAsymmetricKeyPairAndCSRTogether(CKK keyType, List<ObjectAttribute> privateKeyTemplate, List<ObjectAttribute> publicKeyTemplate, IMechanism mechanism, string password, IDictionary subject, IDictionary subjectAltNames, HashAlgorithm hashAlgorithm, out byte[] pkcs10)
        {
            pkcs10 = null;
            if (keyType != CKK.CKK_RSA)
                return;
            if (!IsLoggedIn)
                Login(CKU.CKU_USER, password);

            var mechanisms = _slot.Factories.MechanismFactory;
            IObjectHandle publicKey, privateKey;
            Session.GenerateKeyPair(mechanism ?? mechanisms.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                ToPkcs11(publicKeyTemplate), ToPkcs11(privateKeyTemplate), out publicKey, out privateKey);
            var values = Session.GetAttributeValue(publicKey, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
            var rsaKey = new RsaKeyParameters(false,
                new BigInteger(1, values[0].GetValueAsByteArray()), new BigInteger(1, values[1].GetValueAsByteArray()));

            var signature = Signatures[hashAlgorithm];
            var request = new Pkcs10CertificationRequestDelaySigned(signature.Item2, ToX509Name(subject), rsaKey, ExtensionRequest(subjectAltNames));
            request.SignRequest(Session.Sign(mechanisms.Create(signature.Item1), privateKey, request.GetDataToSign()));
            pkcs10 = request.GetEncoded();
        }

        internal void Dispose()
        {
            // The sessions end when the library is finalised.
            _session = null;
            isDisposed = true;
        }

        private List<IObjectAttribute> ToPkcs11(List<ObjectAttribute> template)
        {
            return template.Select(x => x.ToPkcs11(_slot.Factories.ObjectAttributeFactory)).ToList();
        }

        private static X509Name ToX509Name(IDictionary subject)
        {
            var oids = new List<DerObjectIdentifier>();
            var values = new List<string>();
            foreach (var oid in NameOrder.Concat(subject.Keys.Cast<DerObjectIdentifier>().Except(NameOrder)))
            {
                string value = subject.Contains(oid) ? Convert.ToString(subject[oid]) : null;
                if (!string.IsNullOrEmpty(value))
                {
                    oids.Add(oid);
                    values.Add(value);
                }
            }
            return new X509Name(oids, values);
        }

        private static Asn1Set ExtensionRequest(IDictionary subjectAltNames)
        {
            if (subjectAltNames.Count == 0)
                return new DerSet();
            var names = subjectAltNames.Cast<DictionaryEntry>()
                .Select(x => new GeneralName(Convert.ToInt32(x.Key), Convert.ToString(x.Value)))
                .ToArray();
            var extensions = new X509ExtensionsGenerator();
            extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names));
            return new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));
        }
    }
}
