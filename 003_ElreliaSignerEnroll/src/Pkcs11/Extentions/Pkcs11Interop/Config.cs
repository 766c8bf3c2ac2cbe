using System.Collections.Generic;
using Net.Pkcs11Interop.Common;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// The key attributes offered when a key pair is generated. ID and label are set by default
    /// (empty) for the caller to fill; a public key is not private by default.
    /// </summary>
    public class Config
    {
        public List<ClassAttribute> PrivateKeyAttributes { get; } = new List<ClassAttribute>
        {
            new ClassAttribute(CKA.CKA_ID, true, new byte[0]),
            new ClassAttribute(CKA.CKA_LABEL, true, ""),
            new ClassAttribute(CKA.CKA_TOKEN, false, true),
            new ClassAttribute(CKA.CKA_PRIVATE, false, true),
            new ClassAttribute(CKA.CKA_SENSITIVE, false, true),
            new ClassAttribute(CKA.CKA_EXTRACTABLE, false, false),
            new ClassAttribute(CKA.CKA_SIGN, false, true),
            new ClassAttribute(CKA.CKA_DECRYPT, false, true)
        };

        public List<ClassAttribute> PublicKeyAttributes { get; } = new List<ClassAttribute>
        {
            new ClassAttribute(CKA.CKA_ID, true, new byte[0]),
            new ClassAttribute(CKA.CKA_LABEL, true, ""),
            new ClassAttribute(CKA.CKA_PRIVATE, true, false),
            new ClassAttribute(CKA.CKA_TOKEN, false, true),
            new ClassAttribute(CKA.CKA_ENCRYPT, false, true),
            new ClassAttribute(CKA.CKA_VERIFY, false, true),
            new ClassAttribute(CKA.CKA_WRAP, false, true),
            new ClassAttribute(CKA.CKA_MODULUS_BITS, false, (ulong)2048, CKK.CKK_RSA),
            new ClassAttribute(CKA.CKA_PUBLIC_EXPONENT, false, new byte[] { 1, 0, 1 }, CKK.CKK_RSA)
        };
    }
}
