using Net.Pkcs11Interop.Common;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// How one attribute of an object class is used when a key pair is generated: set by default
    /// with its default value, or left to the caller; for one key type only or for all.
    /// </summary>
    public class ClassAttribute
    {
        internal ClassAttribute(CKA type, bool generateSetByDefault, object generateDefaultValue, CKK? keyType = null)
        {
            Type = (ulong)type;
            GenerateSetByDefault = generateSetByDefault;
            GenerateDefaultValue = generateDefaultValue;
            KeyType = keyType;
        }

        internal ulong Type { get; private set; }

        public bool GenerateSetByDefault { get; private set; }

        internal object GenerateDefaultValue { get; private set; }

        internal CKK? KeyType { get; private set; }
    }
}
