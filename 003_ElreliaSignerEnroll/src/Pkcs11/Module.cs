using System;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11
{
    /// <summary>
    /// A loaded and initialised PKCS#11 library. Dispose finalises and unloads it.
    /// </summary>
    public class Module : IDisposable
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private IPkcs11Library _library;

        private Module(IPkcs11Library library)
        {
            _library = library;
        }

        /// <summary>
        /// Each call loads its own library, which the caller owns and must dispose.
        /// </summary>
        public static Module GetInstance(string path)
        {
            return new Module(Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded));
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            // After Dispose, _library is null and this call throws.
            return _library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent)
                .Select(x => new Slot(x)).ToArray();
        }

        public void Dispose()
        {
            // Dispose may be called more than once. Later calls do nothing.
            if (_library != null)
            {
                _library.Dispose();
                _library = null;
            }
        }
    }
}
