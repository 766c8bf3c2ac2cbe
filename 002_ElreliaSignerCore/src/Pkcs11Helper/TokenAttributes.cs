/*
 * Groups six settable strings: a PKCS#11 library path, a token serial and label, a PIN, and an
 * object label and id; nothing here checks or derives them.
 */
using System;

using Net.Pkcs11Interop.HighLevelAPI;

namespace Elrelia.Signer.Core.Pkcs11Helper {
    public class TokenAttributes {
        /// <summary>
        /// Copies each argument unchanged into its matching property, so null or empty values are
        /// kept; argument order is path, serial, token label, PIN, object label, object id.
        /// </summary>
        public TokenAttributes(String libraryPath, String tokenSerial, String tokenLabel, String pin, String ckaLabel, String ckaId) {
            LibraryPath = libraryPath;
            TokenSerial = tokenSerial;
            TokenLabel = tokenLabel;
            Pin = pin;
            CkaLabel = ckaLabel;
            CkaId = ckaId;
        }

        public String LibraryPath {
            get;
            set;
        }

        public String TokenSerial {
            get;
            set;
        }

        public String TokenLabel {
            get;
            set;
        }


        public string Pin
        {
            get;
            set;
        }

        public string CkaLabel
        {
            get;
            set;
        }

        public string CkaId
        {
            get;
            set;
        }
    }
}
