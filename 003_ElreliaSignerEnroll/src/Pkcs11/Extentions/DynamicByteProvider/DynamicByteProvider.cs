using System.Collections.Generic;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.DynamicByteProvider
{
    /// <summary>
    /// Holds a copy of the given bytes.
    /// </summary>
    public class DynamicByteProvider
    {
        public DynamicByteProvider(byte[] data)
        {
            Bytes = new List<byte>(data);
        }

        public List<byte> Bytes { get; private set; }
    }
}
