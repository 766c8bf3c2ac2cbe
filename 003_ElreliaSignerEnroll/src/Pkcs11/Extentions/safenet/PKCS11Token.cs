using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.safenet
{
    /// <summary>
    /// Plain PKCS#11 calls on one library loaded for the whole process: Login, Logout and
    /// CloseAllSessions give the PKCS#11 return value instead of throwing.
    /// </summary>
    public static class PKCS11Token
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private static IPkcs11Library _library;

        /// <summary>
        /// Loads and initialises the library, unloading the one loaded before.
        /// </summary>
        public static void Initialize(string lib)
        {
            // Only one library is held at a time. Slots and sessions taken from the previous one
            // belong to a disposed library once this runs.
            if (_library != null)
            {
                _library.Dispose();
                _library = null;
            }
            // If loading throws, _library stays null and every later call fails until Initialize
            // succeeds.
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, lib, AppType.MultiThreaded);
        }

        /// <summary>
        /// Initialize must have been called before this.
        /// </summary>
        public static Slot[] GetSlotList(bool tokenPresent)
        {
            return _library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent)
                .Select(x => new Slot(x)).ToArray();
        }

        public static Session OpenSession(Slot slot, int flags)
        {
            // Only the CKF_RW_SESSION bit of flags is used. Without it the session is read-only,
            // and all other bits are ignored.
            bool readWrite = (flags & (int)SessionFlags.CKF_RW_SESSION) != 0;
            return new Session(slot.Handle.OpenSession(readWrite ? SessionType.ReadWrite : SessionType.ReadOnly));
        }

        /// <summary>
        /// A struct wrapping the slot handle. Copies share the same underlying slot.
        /// </summary>
        public struct Slot
        {
            internal Slot(ISlot slot)
            {
                Handle = slot;
            }

            internal ISlot Handle { get; private set; }

            public int CloseAllSessions()
            {
                // Handle is copied to a local because a lambda inside a struct cannot capture
                // this.
                ISlot slot = Handle;
                return Call(() => slot.CloseAllSessions());
            }

            public override string ToString()
            {
                return Handle.SlotId.ToString();
            }
        }

        public class Session
        {
            private readonly ISession _session;

            internal Session(ISession session)
            {
                _session = session;
            }

            public int Login(int userType, string pin)
            {
                // userType is cast straight to CKU, for example 1 for the normal user and 0 for
                // the security officer.
                return Call(() => _session.Login((CKU)userType, pin));
            }

            public int Logout()
            {
                return Call(() => _session.Logout());
            }
        }

        /// <summary>
        /// Success returns CKR_OK (0). Only a Pkcs11Exception becomes its return value, and any
        /// other exception still propagates.
        /// </summary>
        private static int Call(System.Action action)
        {
            try
            {
                action();
                return (int)CKR.CKR_OK;
            }
            catch (Pkcs11Exception e)
            {
                return (int)e.RV;
            }
        }
    }
}
