using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11
{
    /// <summary>
    /// A session with a token. Login throws Pkcs11Exception when the token refuses the PIN.
    /// </summary>
    public class Session
    {
        private readonly ISession _session;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void Login(UserType userType, string pin)
        {
            _session.Login((CKU)userType, pin);
        }

        public void Logout()
        {
            _session.Logout();
        }
    }
}
