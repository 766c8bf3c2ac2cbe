// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// A token present in a slot of a PKCS#11 library, as listed by Pkcs11Explorer.GetTokens.
    /// </summary>
    public class Token
    {
        internal Token(ISlot slot, ITokenInfo tokenInfo)
        {
            Slot = slot;
            SerialNumber = tokenInfo.SerialNumber;
            Label = tokenInfo.Label;
            Model = tokenInfo.Model;
        }

        internal ISlot Slot { get; private set; }

        public string SerialNumber { get; private set; }

        public string Label { get; private set; }

        public string Model { get; private set; }
    }
}
