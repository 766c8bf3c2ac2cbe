using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11
{
    /// <summary>
    /// A slot of a Module, with the token it holds.
    /// </summary>
    public class Slot
    {
        internal Slot(ISlot slot)
        {
            Token = new Token(slot);
        }

        public Token Token { get; private set; }
    }
}
