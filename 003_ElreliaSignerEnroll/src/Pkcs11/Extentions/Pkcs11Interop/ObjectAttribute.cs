/*
 * Stores a PKCS#11 attribute type with its value kept as an untyped object. The public
 * constructors fix that value's runtime type to bool, ulong, string or byte array. ToPkcs11 later
 * checks that type to pick the matching Pkcs11Interop factory overload.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// A PKCS#11 attribute (type and value) of an object template, turned into a Pkcs11Interop
    /// attribute when the template is used on a token.
    /// </summary>
    public class ObjectAttribute
    {
        private readonly object _value;

        internal ObjectAttribute(ulong type, object value)
        {
            Type = type;
            _value = value;
        }

        public ObjectAttribute(ulong type, byte[] value) : this(type, (object)value) { }

        public ObjectAttribute(ulong type, ulong value) : this(type, (object)value) { }

        public ObjectAttribute(CKA type, byte[] value) : this((ulong)type, (object)value) { }

        public ObjectAttribute(CKA type, bool value) : this((ulong)type, (object)value) { }

        public ObjectAttribute(CKA type, string value) : this((ulong)type, (object)value) { }

        /// <summary>
        /// Enum values such as object classes are stored as ulong, so ToPkcs11 creates them through
        /// the ulong overload.
        /// </summary>
        public ObjectAttribute(CKA type, CKO value) : this((ulong)type, (object)(ulong)value) { }

        public ObjectAttribute(CKA type, CKC value) : this((ulong)type, (object)(ulong)value) { }

        public ulong Type { get; private set; }

        internal IObjectAttribute ToPkcs11(IObjectAttributeFactory factory)
        {
            if (_value is bool)
                return factory.Create(Type, (bool)_value);
            if (_value is ulong)
                return factory.Create(Type, (ulong)_value);
            if (_value is string)
                return factory.Create(Type, (string)_value);
            // Anything not bool, ulong or string is cast to a byte array; the public constructors
            // admit no other type.
            return factory.Create(Type, (byte[])_value);
        }
    }
}
