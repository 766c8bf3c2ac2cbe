using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.Core.Configurations
{
    public class EnrollConfiguration
    {
        /// <summary>
        /// Bare name with no folder. Restore prepends APP_DATA_PATH without adding a separator, so
        /// that path must end with one.
        /// </summary>
        private static string _filename = "enroll-config";

        /// <summary>
        /// Settings for running in http or https
        /// </summary>
        public bool HttpsMode { get; set; }

        /// <summary>
        /// Configuration settings for using a proxy to connect to EPES from the client machine
        /// </summary>
        public ProxyConfiguration Proxy { get; set; }

        /// <summary>
        /// All PKCS11 providers loaded on the client machine used to interact with the tokens
        /// </summary>
        public List<Provider> Providers { get; set; }

        /// <summary>
        /// Load the enroll configuration from xml and return it
        /// </summary>
        /// <returns></returns>
        public static EnrollConfiguration Load()
        {
            // Creates the data folder before the XML helper is asked for the file.
            if (!Directory.Exists(Constants.APP_DATA_PATH))
            {
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            }

            EnrollConfiguration config = XmlHelper.GetObjectfromXML<EnrollConfiguration>(typeof(EnrollConfiguration), _filename);

            // A null from the helper means the defaults below, which are returned but not written
            // until Save is called. Driver paths join Environment.SystemDirectory, which has no
            // trailing separator, with a backslash, e.g. C:\Windows\system32\etpkcs11.dll.
            if (config == null)
            {
                //create the default configuration if none is found
                config = new EnrollConfiguration()
                {
                    HttpsMode = false,
                    Proxy = new ProxyConfiguration(),
                    Providers = new List<Provider>()
                               {
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\asepkcs.dll", Name = "Athena Token USB", Key = ProvidersKeys.Athena_Token_USB},
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\etpkcs11.dll", Name = "Safenet Token USB", Key = ProvidersKeys.Safenet_Token_USB},
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\eps2003csp11.dll", Name = "Feitian ePass2003 Token", Key = ProvidersKeys.Feitian_ePass2003_Token},
                                }
                };
            }

            // Also covers a stored file whose provider list is absent or empty; its other stored
            // settings are kept.
            if (config.Providers == null || config.Providers.Count == 0)
            {
                config.Providers = new List<Provider>()
                               {
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\asepkcs.dll", Name = "Athena Token USB", Key = ProvidersKeys.Athena_Token_USB},
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\etpkcs11.dll", Name = "Safenet Token USB", Key = ProvidersKeys.Safenet_Token_USB},
                                    new Provider() {Hardware = Environment.SystemDirectory + "\\eps2003csp11.dll", Name = "Feitian ePass2003 Token", Key = ProvidersKeys.Feitian_ePass2003_Token},
                                };
            }

            return config;
        }

        /// <summary>
        /// Save this instance's current configuration to xml
        /// </summary>
        /// <returns></returns>
        public string Save()
        {
            XmlHelper.SetXMLForObject(this, _filename);
            return _filename;
        }

        /// <summary>
        /// Delete the config
        /// </summary>
        /// <returns></returns>
        public static EnrollConfiguration Restore()
        {
            // File.Delete does not throw when the file is absent. Load then rebuilds the defaults
            // when the helper finds no file.
            File.Delete(Constants.APP_DATA_PATH + _filename);
            return Load();
        }

        public class ProxyConfiguration
        {
            /// <summary>
            /// Whether a proxy server is used
            /// </summary>
            public bool UsesProxy { get; set; }

            /// <summary>
            /// The url of the proxy server to reach EPES
            /// </summary>
            public string ProxyURL { get; set; }

            /// <summary>
            /// Read-only and derived: true whenever ConnectionUsername is null or empty, regardless
            /// of the password. XmlSerializer skips it, so it is never stored.
            /// </summary>
            public bool UsesDefaultCredentials { get { return String.IsNullOrEmpty(ConnectionUsername); } }
            public string ConnectionUsername { get; set; }

            /// <summary>
            /// The Password for using the EPES Connection
            /// </summary>
            public string ConnectionPassword { get; set; }
        }
    }
}
