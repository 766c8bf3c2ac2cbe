namespace Elrelia.Signer.Enroll.Model
{
    /// <summary>
    /// What the token managers need to reach a token: the PKCS#11 library, the user PIN and the
    /// chosen slot, plus the library and slot objects of the enrolment screens.
    /// </summary>
    public class TokenSessionData
    {
        /// <summary>
        /// Path of the PKCS#11 library.
        /// </summary>
        public string Library { get; set; }

        public string LibraryName { get; set; }

        /// <summary>
        /// User PIN of the token.
        /// </summary>
        public string Pass { get; set; }

        /// <summary>
        /// Zero-based index into the slots that hold a token; int.MinValue while none is chosen.
        /// </summary>
        public int Slot { get; set; } = int.MinValue;

        /// <summary>
        /// The Pkcs11Library the slots were listed from.
        /// </summary>
        public object LibraryObject { get; set; }

        /// <summary>
        /// The chosen Pkcs11Slot.
        /// </summary>
        public object SlotObject { get; set; }

        /// <summary>
        /// Forgets the PIN and the token objects once the session with the token is closed.
        /// </summary>
        public void CloseSession()
        {
            Pass = null;
            LibraryObject = null;
            SlotObject = null;
        }
    }
}
