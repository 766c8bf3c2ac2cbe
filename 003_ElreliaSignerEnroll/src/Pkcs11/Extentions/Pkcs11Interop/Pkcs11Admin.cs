namespace Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop
{
    /// <summary>
    /// The PKCS#11 library in use by the enrolment screens, and the key attributes they offer.
    /// </summary>
    public class Pkcs11Admin
    {
        private static Pkcs11Admin _instance;

        private Pkcs11Admin()
        {
        }

        public static Pkcs11Admin Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Pkcs11Admin();
                return _instance;
            }
        }

        public Config Config { get; } = new Config();

        public Pkcs11Library Library { get; private set; }

        /// <summary>
        /// Loads the library and lists its slots; the library loaded before is unloaded and its
        /// slots are disposed. The logging arguments name a PKCS#11 call logger, which is not used
        /// here: the callers pass none.
        /// </summary>
        public void LoadLibrary(string libraryPath, string loggerPath, string logFilePath, bool enableLogging, bool overwriteLogFile)
        {
            if (Library != null)
            {
                Library.Dispose();
                Library = null;
            }
            Library = new Pkcs11Library(libraryPath);
        }
    }
}
