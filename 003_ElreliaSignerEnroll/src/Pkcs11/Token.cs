using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11
{
    /// <summary>
    /// The token in a slot.
    /// </summary>
    public class Token
    {
        private readonly ISlot _slot;

        internal Token(ISlot slot)
        {
            _slot = slot;
        }

        public Session OpenSession(bool readOnly)
        {
            return new Session(_slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite));
        }
    }
}
