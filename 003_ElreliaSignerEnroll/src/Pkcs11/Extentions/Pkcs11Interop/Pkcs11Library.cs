using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// A loaded PKCS#11 library and all its slots, with or without a token.
    /// </summary>
    public class Pkcs11Library : IDisposable
    {
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private IPkcs11Library _library;

        internal Pkcs11Library(string libraryPath)
        {
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, AppType.MultiThreaded);
            Slots = _library.GetSlotList(SlotsType.WithOrWithoutTokenPresent).Select(x => new Pkcs11Slot(x)).ToList();
        }

        public List<Pkcs11Slot> Slots { get; private set; }

        /// <summary>
        /// Disposes the slots, then finalises and unloads the library.
        /// </summary>
        public void Dispose()
        {
            if (_library == null)
                return;
            foreach (var slot in Slots)
            {
                slot.Dispose();
            }
            _library.Dispose();
            _library = null;
        }
    }
}
