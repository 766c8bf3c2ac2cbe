using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    public static class StringUtils
    {
        /// <summary>
        /// The attributes that apply to the key type, each with its default value.
        /// </summary>
        public static List<Tuple<ObjectAttribute, ClassAttribute>> GetGenerateDefaultAttributes(List<ClassAttribute> attributes, ulong keyType)
        {
            return attributes
                .Where(x => x.KeyType == null || (ulong)x.KeyType.Value == keyType)
                .Select(x => Tuple.Create(new ObjectAttribute(x.Type, x.GenerateDefaultValue), x))
                .ToList();
        }
    }
}
