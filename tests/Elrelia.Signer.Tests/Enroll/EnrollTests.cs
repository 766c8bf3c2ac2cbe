/*
 * Drives enrolment against a SoftHSM token through EnrollWorker, TokenTransaction,
 * TokenManagerHelper, TokenManager, Pkcs11Slot and TokenHelper. It then checks the token's state
 * with its own Pkcs11Interop session, opened by OnLibrary and OnToken, which load the library
 * around each action and dispose it afterwards. SlotIndex looks up the token once and keeps its
 * index, slot id and serial in static fields shared by all tests. GenerateAs004 and Fill build the
 * key templates from Pkcs11Admin's configured attributes, then make a key pair and a PKCS#10
 * request on the token, which BouncyCastle checks. Tests that hold Pkcs11Admin.Instance.Library
 * dispose it before the helpers run, and objects put on the token are deleted by label or id in
 * finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Enroll;
using Elrelia.Signer.Enroll.Exceptions;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.DynamicByteProvider;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Tests.Support;
using HashAlgorithm = Elrelia.Signer.API.DataTransferObjects.HashAlgorithm;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Xunit;

namespace Elrelia.Signer.Tests.Enroll
{
    // Enrolment on the SoftHSM token "ElreliaEnroll" (PIN 1234), as 003's EnrollWorker and 004's enrolment screens call it.
    // Every library user finalises the PKCS#11 library when disposed, so the token is read and cleaned by the helpers
    // below only while no other user holds it.
    public class EnrollTests
    {
        /// <summary>
        /// Must match the token label exactly; if no slot carries it, FindIndex gives -1 and
        /// indexing the slot list with it throws.
        /// </summary>
        private const string Label = "ElreliaEnroll";
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        /// <summary>
        /// -1 means not yet looked up; being static, the lookup runs once for all tests of the run.
        /// </summary>
        private static int slotIndex = -1;
        private static ulong slotId;
        private static string serial;

        public EnrollTests()
        {
            // The programs make the application data folder on start; the TreeLogger writes its reports there.
            Directory.CreateDirectory(Core.Utils.Constants.APP_DATA_PATH);
        }

        // Index of the token among the slots holding one (TokenSessionData.Slot), its slot id and serial number.
        private static int SlotIndex
        {
            get
            {
                if (slotIndex < 0)
                    OnLibrary(library =>
                    {
                        var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                        slotIndex = slots.FindIndex(x => x.GetTokenInfo().Label == Label);
                        slotId = slots[slotIndex].SlotId;
                        serial = slots[slotIndex].GetTokenInfo().SerialNumber;
                        // The value 0 only satisfies OnLibrary's return type.
                        return 0;
                    });
                return slotIndex;
            }
        }

        private static T OnLibrary<T>(Func<IPkcs11Library, T> action)
        {
            // The discard reads TestEnv.Dir only for what that read does, before the library path
            // is used.
            _ = TestEnv.Dir;
            // Disposing the library finalises it when the action returns, so the action must not
            // hand out objects of this load.
            using (var library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, TestEnv.SoftHsmLibrary, AppType.MultiThreaded))
                return action(library);
        }

        private static T OnToken<T>(Func<ISession, T> action)
        {
            // Read before OnLibrary, because its first read loads and finalises the library itself
            // and must not run inside another load.
            int index = SlotIndex;
            return OnLibrary(library =>
            {
                // The slot is fetched by index from this fresh load, since slot objects of an
                // earlier, disposed load are not used.
                using (var session = library.GetSlotList(SlotsType.WithTokenPresent)[index].OpenSession(SessionType.ReadWrite))
                {
                    session.Login(CKU.CKU_USER, TestEnv.Pin);
                    return action(session);
                }
            });
        }

        private static List<IObjectAttribute> Template(CKA type, object value)
        {
            // Only strings and byte arrays are accepted; strings take the string overload, and any
            // other value goes to the byte-array cast.
            var attribute = value is string ? Factories.ObjectAttributeFactory.Create(type, (string)value) : Factories.ObjectAttributeFactory.Create(type, (byte[])value);
            return new List<IObjectAttribute> { attribute };
        }

        private static int DeleteAll(CKA type, object value)
        {
            return OnToken(session =>
            {
                // Returns how many objects were destroyed, so callers can assert that none with
                // the value was left.
                var handles = session.FindAllObjects(Template(type, value));
                handles.ForEach(session.DestroyObject);
                return handles.Count;
            });
        }

        private static byte[] Read(ISession session, CKO cls, string label, CKA attribute)
        {
            var search = Template(CKA.CKA_LABEL, label);
            search.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, cls));
            // Single() requires exactly one object of that class with the label; the raw bytes are
            // returned, so a true CKA_SENSITIVE reads as { 1 }.
            return session.GetAttributeValue(session.FindAllObjects(search).Single(), new List<CKA> { attribute })[0].GetValueAsByteArray();
        }

        // SelectTokenViewModel: the slots of the library, then a login on the chosen one.
        private static Pkcs11Slot LoggedInSlot()
        {
            int index = SlotIndex;
            List<Pkcs11Slot> slots = null;
            // This load becomes Pkcs11Admin.Instance.Library, as the GetAllSlot test asserts, and
            // it stays loaded; callers dispose it before using OnToken.
            new TokenManagerHelper(new TokenSessionData { Library = TestEnv.SoftHsmLibrary, LibraryName = "SoftHSM" }).GetAllSlot((library, list) => slots = list);
            // Chosen by slot id, not index, because GetAllSlot lists slots with or without a
            // token.
            var slot = slots.Single(x => x.SlotInfo.SlotId == slotId);
            slot.Login(CKU.CKU_USER, TestEnv.Pin);
            return slot;
        }

        // EnrollProcessService.GenerateCSRPairedKeys: the key templates from the configured attributes, then the key pair and request.
        private static CertificationRequestInfo GenerateAs004(Pkcs11Slot slot, string cn)
        {
            var privateKey = new List<ObjectAttribute>();
            var publicKey = new List<ObjectAttribute>();
            // Both keys get the bytes of cn as CKA_ID and cn + " PrivateKey" as label, which is
            // why the public key is later found by that label too.
            byte[] id = Encoding.Default.GetBytes(cn), label = Encoding.Default.GetBytes(cn + " PrivateKey");
            slot.Reload();
            // Fill skips attribute types already in the template, so the first key type that
            // offers an attribute decides its value.
            foreach (CKK ckk in slot.GetGeneratableAsymmetricKeyTypes())
            {
                Fill(privateKey, StringUtils.GetGenerateDefaultAttributes(Pkcs11Admin.Instance.Config.PrivateKeyAttributes, (ulong)ckk), id, label,
                    new[] { CKA.CKA_TOKEN, CKA.CKA_PRIVATE, CKA.CKA_SENSITIVE, CKA.CKA_SIGN, CKA.CKA_DECRYPT },
                    new[] { CKA.CKA_UNWRAP, CKA.CKA_EXTRACTABLE, CKA.CKA_MODIFIABLE, CKA.CKA_SIGN_RECOVER, CKA.CKA_DERIVE });
                Fill(publicKey, StringUtils.GetGenerateDefaultAttributes(Pkcs11Admin.Instance.Config.PublicKeyAttributes, (ulong)ckk), id, label,
                    new[] { CKA.CKA_TOKEN, CKA.CKA_PRIVATE, CKA.CKA_ENCRYPT, CKA.CKA_VERIFY, CKA.CKA_WRAP, CKA.CKA_MODIFIABLE, CKA.CKA_VERIFY_RECOVER }, new CKA[0]);
            }
            // The T entry is empty and does not appear in the subject asserted later.
            IDictionary subject = new Hashtable { { X509Name.CN, cn }, { X509Name.SerialNumber, "ID20111222" }, { X509Name.O, "Elrelia Test" }, { X509Name.T, "" }, { X509Name.C, "AR" } };
            IDictionary altNames = new Hashtable { { 4, "2.5.4.3=" + cn + ",2.5.4.5=ID20111222,2.5.4.12=Tester" } };
            byte[] pkcs10;
            // The enrolment password is not the PIN: the slot is logged in already.
            slot.GenerateAsymmetricKeyPairAndCSRTogether(CKK.CKK_RSA, privateKey, publicKey, null, "enrolment password", subject, altNames, HashAlgorithm.SHA256, out pkcs10);
            var request = new Pkcs10CertificationRequest(pkcs10);
            // Verify checks the request's signature against its own public key, so the new private
            // key on the token must have signed it.
            Assert.True(request.Verify());
            return request.GetCertificationRequestInfo();
        }

        private static void Fill(List<ObjectAttribute> template, List<Tuple<ObjectAttribute, ClassAttribute>> attributes, byte[] id, byte[] label, CKA[] setTrue, CKA[] setFalse)
        {
            foreach (var attribute in attributes)
            {
                ulong type = attribute.Item1.Type;
                if (template.Exists(x => x.Type == type))
                    continue;
                // Attributes the configuration sets by default are taken as configured, except
                // CKA_ID and CKA_LABEL, which get this key's id and label; an attribute that no
                // branch matches is left out.
                if (attribute.Item2.GenerateSetByDefault)
                    template.Add(type == (ulong)CKA.CKA_ID ? new ObjectAttribute(type, new DynamicByteProvider(id).Bytes.ToArray())
                        : type == (ulong)CKA.CKA_LABEL ? new ObjectAttribute(type, label) : attribute.Item1);
                else if (setTrue.Contains((CKA)type) || setFalse.Contains((CKA)type))
                    template.Add(new ObjectAttribute(type, new byte[] { Convert.ToByte(setTrue.Contains((CKA)type)) }));
                else if (type == (ulong)CKA.CKA_MODULUS_BITS)
                    template.Add(new ObjectAttribute(type, (ulong)2048));
                else if (type == (ulong)CKA.CKA_PUBLIC_EXPONENT)
                    template.Add(new ObjectAttribute(type, new byte[] { 1, 0, 1 }));
            }
        }

        [Fact]
        public void CreateCsrInTokenGivesAHexRequestForTheUserSignedByTheNewKeyOnTheToken()
        {
            try
            {
                // The key pair is labelled with the CommonLabel argument, so its public key can be
                // read back below by "Enroll CSR".
                EnrollModel model = new EnrollWorker().createCsrInToken("ignored", "Enroll User", TestEnv.Pin, "Enroll CSR", TestEnv.SoftHsmLibrary, SlotIndex);

                Assert.Equal("Enroll User", model.UserName);
                Assert.Equal("Enroll CSR", model.CommonLabel);
                var request = new Pkcs10CertificationRequest(Hex.Decode(model.Csr));
                Assert.True(request.Verify());
                // The subject is only the user name as CN.
                Assert.Equal("CN=Enroll User", request.GetCertificationRequestInfo().Subject.ToString());
                byte[] modulus = OnToken(session => Read(session, CKO.CKO_PUBLIC_KEY, "Enroll CSR", CKA.CKA_MODULUS));
                // The token's modulus, read as an unsigned big-endian number, must equal the
                // request's, which ties the request to the new key.
                Assert.Equal(new BigInteger(1, modulus), ((RsaKeyParameters)request.GetPublicKey()).Modulus);
                // The space check removed its dummy object again.
                Assert.Equal(0, DeleteAll(CKA.CKA_LABEL, TokenTransaction.DummyLabel));
            }
            finally
            {
                // Removes every object labelled "Enroll CSR" even when an assertion failed.
                DeleteAll(CKA.CKA_LABEL, "Enroll CSR");
            }
        }

        [Fact]
        public void CreateCsrInTokenWithAWrongPinFailsWithInvalidLogin()
        {
            // A wrong PIN comes out as a HandledException with Code.InvalidLogin rather than a raw
            // Pkcs11Exception.
            var e = Assert.Throws<HandledException>(() => new EnrollWorker().createCsrInToken("", "Enroll User", "0000", "Enroll Bad", TestEnv.SoftHsmLibrary, SlotIndex));
            Assert.Equal(Code.InvalidLogin, e.Code);
        }

        [Fact]
        public void ExistPrivateKeyWithLabelFailsWithPkNotFoundForALabelNotOnTheToken()
        {
            // The transaction logs in on open and is disposed after the check.
            using (var transaction = new TokenTransaction(SlotIndex, TestEnv.SoftHsmLibrary, TestEnv.Pin))
            {
                var e = Assert.Throws<HandledException>(() => transaction.ExistPrivateKeyWithLabel("No such key"));
                Assert.Equal(Code.PkNotFound, e.Code);
            }
        }

        [Fact]
        public void GetAllSlotListsEverySlotAndTheChosenSlotLogsInWithThePinOnly()
        {
            int index = SlotIndex;
            // Counted with a separate load before TokenManagerHelper loads, and with slots both
            // with and without a token, to match GetAllSlot.
            int all = OnLibrary(library => library.GetSlotList(SlotsType.WithOrWithoutTokenPresent).Count);
            Pkcs11Library library = null;
            List<Pkcs11Slot> slots = null;
            new TokenManagerHelper(new TokenSessionData { Library = TestEnv.SoftHsmLibrary, LibraryName = "SoftHSM" }).GetAllSlot((l, s) => { library = l; slots = s; });
            try
            {
                Assert.Same(Pkcs11Admin.Instance.Library, library);
                Assert.Equal(all, slots.Count);
                var slot = slots.Single(x => x.SlotInfo.SlotId == slotId);
                // Pkcs11Slot.Login passes the raw Pkcs11Exception on for a wrong PIN, and the
                // right PIN still logs in afterwards.
                Assert.Throws<Pkcs11Exception>(() => slot.Login(CKU.CKU_USER, "0000"));
                slot.Login(CKU.CKU_USER, TestEnv.Pin);
            }
            finally
            {
                // Disposing the library must also dispose every slot it handed out, which is
                // checked after the finally block.
                library.Dispose();
            }
            Assert.True(slots.All(x => x.isDisposed));
        }

        [Fact]
        public void DoWithFirstSlotWhileLoggedInRunsTheActionAndAWrongPinFails()
        {
            bool ran = false;
            // Slot here is the index among slots holding a token, and the action runs only after a
            // successful login.
            new TokenManagerHelper(new TokenSessionData { Library = TestEnv.SoftHsmLibrary, Pass = TestEnv.Pin, Slot = SlotIndex }).DoWithFirstSlotWhileLoggedIn(session => ran = true);
            Assert.True(ran);

            var e = Assert.Throws<Pkcs11Exception>(() =>
                new TokenManagerHelper(new TokenSessionData { Library = TestEnv.SoftHsmLibrary, Pass = "0000", Slot = SlotIndex }).DoWithFirstSlotWhileLoggedIn(session => { }));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, e.RV);
        }

        [Fact]
        public void TokenManagerLogsInWithTheRightPinAfterAWrongOne()
        {
            // The manager keeps the session between calls with the same data, so CloseSession in
            // the finally block ends it.
            var manager = TokenManager.InitTokenManager();
            var data = new TokenSessionData { Library = TestEnv.SoftHsmLibrary, Pass = "0000", Slot = SlotIndex };
            try
            {
                var e = Assert.Throws<Pkcs11Exception>(() => manager.DoWithFirstSlotWhileLoggedIn(data, session => { }));
                Assert.Equal(CKR.CKR_PIN_INCORRECT, e.RV);

                // The session handed on is logged in: a second login is refused.
                data.Pass = TestEnv.Pin;
                e = Assert.Throws<Pkcs11Exception>(() => manager.DoWithFirstSlotWhileLoggedIn(data, session => session.Login(Elrelia.Signer.Enroll.Pkcs11.UserType.CKU_USER, TestEnv.Pin)));
                Assert.Equal(CKR.CKR_USER_ALREADY_LOGGED_IN, e.RV);
            }
            finally
            {
                manager.CloseSession(data);
            }
        }

        [Fact]
        public void GenerateKeyPairAndCsrWith004TemplatesRequestsTheSubjectAndAlternativeNames()
        {
            try
            {
                // Disposed right after generation and before OnToken, so the helper's load and
                // finalise do not overlap it.
                var info = GenerateAs004(LoggedInSlot(), "Enroll Pair");
                Pkcs11Admin.Instance.Library.Dispose();

                // The order of the asserted string is the one BouncyCastle writes; the empty T
                // entry is absent.
                Assert.Equal("C=AR,O=Elrelia Test,SERIALNUMBER=ID20111222,CN=Enroll Pair", info.Subject.ToString());
                // The request's first attribute is the extension request, and its first value
                // holds the X509Extensions carrying the subject alternative name.
                var extensions = X509Extensions.GetInstance(AttributePkcs.GetInstance(info.Attributes[0]).AttrValues[0]);
                var name = GeneralNames.GetInstance(extensions.GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()).GetNames().Single();
                Assert.Equal(GeneralName.DirectoryName, name.TagNo);
                Assert.Equal("CN=Enroll Pair,SERIALNUMBER=ID20111222,T=Tester", X509Name.GetInstance(name.Name).ToString());
                OnToken(session =>
                {
                    Assert.Equal(new byte[] { 1 }, Read(session, CKO.CKO_PRIVATE_KEY, "Enroll Pair PrivateKey", CKA.CKA_SENSITIVE));
                    Assert.Equal(new byte[] { 0 }, Read(session, CKO.CKO_PUBLIC_KEY, "Enroll Pair PrivateKey", CKA.CKA_PRIVATE));
                    // The public key carries the private key's label and the bytes of cn as
                    // CKA_ID, as set in GenerateAs004.
                    Assert.Equal(Encoding.Default.GetBytes("Enroll Pair"), Read(session, CKO.CKO_PUBLIC_KEY, "Enroll Pair PrivateKey", CKA.CKA_ID));
                    return 0;
                });
            }
            finally
            {
                // Deleting by CKA_ID removes both keys in one call, and in the import test the
                // certificate as well.
                DeleteAll(CKA.CKA_ID, Encoding.Default.GetBytes("Enroll Pair"));
            }
        }

        [Fact]
        public void CreateObjectImportsTheIssuedCertificateAndTokenHelperListsIt()
        {
            try
            {
                var slot = LoggedInSlot();
                var info = GenerateAs004(slot, "Enroll Import");
                // A test CA made with BouncyCastle issues the certificate for the request.
                var generator = new RsaKeyPairGenerator();
                generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
                var ca = generator.GenerateKeyPair();
                var issuing = new X509V3CertificateGenerator();
                // The serial is taken from the current ticks, so certificates from different runs
                // do not share one.
                issuing.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
                issuing.SetIssuerDN(new X509Name("CN=Enroll Test CA"));
                issuing.SetSubjectDN(info.Subject);
                issuing.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                issuing.SetNotAfter(DateTime.UtcNow.AddDays(30));
                // The certificate's public key is the token key from the request, so it pairs with
                // the private key on the token.
                issuing.SetPublicKey(PublicKeyFactory.CreateKey(info.SubjectPublicKeyInfo));
                var cert = issuing.Generate(new Asn1SignatureFactory("SHA256WITHRSA", ca.Private));

                // EnrollProcessService.ImportCertificateInner's template.
                slot.CreateObject(new List<ObjectAttribute>
                {
                    new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    new ObjectAttribute(CKA.CKA_TOKEN, true),
                    new ObjectAttribute(CKA.CKA_PRIVATE, false),
                    new ObjectAttribute(CKA.CKA_MODIFIABLE, true),
                    new ObjectAttribute(CKA.CKA_LABEL, "Enroll Import"),
                    new ObjectAttribute(CKA.CKA_ID, Encoding.Default.GetBytes("Enroll Import")),
                    new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    new ObjectAttribute(CKA.CKA_SUBJECT, cert.SubjectDN.GetDerEncoded()),
                    new ObjectAttribute(CKA.CKA_ISSUER, cert.IssuerDN.GetDerEncoded()),
                    new ObjectAttribute(CKA.CKA_SERIAL_NUMBER, new DerInteger(cert.SerialNumber).GetDerEncoded()),
                    new ObjectAttribute(CKA.CKA_VALUE, cert.GetEncoded())
                });
                // Disposed before TokenHelper.GetCerts and the DeleteAll in finally, which both
                // load the library themselves.
                Pkcs11Admin.Instance.Library.Dispose();

                // GetCerts takes library names mapped to their paths, the token serial found by
                // SlotIndex, and the PIN; the listed entry is found by the certificate's name,
                // while its CkaLabel is the private key's label.
                var listed = TokenHelper.GetCerts(new Dictionary<string, string> { { "SoftHSM", TestEnv.SoftHsmLibrary } }, serial, TestEnv.Pin)
                    .Single(x => x.Name == "Enroll Import");
                Assert.Equal(cert, listed.Certificate);
                Assert.Equal("Enroll Import PrivateKey", listed.TokenAttributes.CkaLabel);
            }
            finally
            {
                DeleteAll(CKA.CKA_ID, Encoding.Default.GetBytes("Enroll Import"));
            }
        }

        [Fact]
        public void GetObjectsReportsTheTokenObjectsAndDeleteObjectsRemovesDummyObjects()
        {
            // A public data object with the dummy label gives GetObjects something known to
            // report.
            OnToken(session => session.CreateObject(new List<IObjectAttribute>
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, TokenTransaction.DummyLabel)
            }));
            var reported = new List<string>();
            Action<string> report = reported.Add;
            // GetObjects reports through evLogUpdate; the handler is removed in finally so later
            // tests do not add to this list.
            TreeLogger.Instance.evLogUpdate += report;
            try
            {
                new EnrollWorker().GetObjects(TestEnv.SoftHsmLibrary, SlotIndex);
            }
            finally
            {
                TreeLogger.Instance.evLogUpdate -= report;
            }
            // Each object is reported as its class name, a space and its label.
            Assert.Contains("CKO_DATA " + TokenTransaction.DummyLabel, reported);

            new EnrollWorker().DeleteObjects(TestEnv.SoftHsmLibrary, SlotIndex);
            // DeleteObjects must have removed the dummy object, so DeleteAll finds none left.
            Assert.Equal(0, DeleteAll(CKA.CKA_LABEL, TokenTransaction.DummyLabel));
        }
    }
}
