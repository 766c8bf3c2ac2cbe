/*
 * Loads, creates, saves and upgrades the signer's settings, which XmlHelper stores as XML under a
 * file name. InitConfiguration makes sure the app-data directory exists and reads the stored
 * settings. If that read yields null, it builds defaults (appearance, a timestamp server, three
 * PKCS#11 token providers, proxy off, CRL and OCSP checks on) and writes them. It then migrates
 * whenever the stored Version is below the entry assembly's major version. Save writes the object
 * under its instance filename. Reset rebuilds through InitConfiguration and returns a new object,
 * leaving the instance it was called on unchanged.
 */
using Elrelia.Signer.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Elrelia.Signer.Core
{
    public class SignatureConfiguration
    {
        /// <summary>
        /// Save and Reset use this instance name, while InitConfiguration always reads and writes
        /// under the static FILENAME.
        /// </summary>
        public string filename = FILENAME;
        public List<Provider> Providers { get; set; }
        public Tsa Tsa { get; set; }
        /// <summary>
        /// Starting at 0 means settings that carry no version count as older than any app major
        /// version of 1 or more, so they go through Migrate.
        /// </summary>
        public int Version { get; set; } = 0;
        public Appearance Appareance { get; set; }
        public Boolean CheckCrl { get; set; }
        public Boolean CheckOcsp { get; set; }
        public int SelectedProviderKey { get; set; }
        private List<AppearanceTemplate> Templates { get; set; }
        public ProxyConfiguration Proxy { get; set; }
        private static String FILENAME = "signature-config";



        public SignatureConfiguration() { }

        public static SignatureConfiguration InitConfiguration()
        {
            if (!Directory.Exists(Constants.APP_DATA_PATH))
            {
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            }

             // On initialization we make sure that we have the correct config;
             SignatureConfiguration config = XmlHelper.GetObjectfromXML<SignatureConfiguration>(typeof(SignatureConfiguration), FILENAME);
             // Reached when XmlHelper returns null, in which case a full default configuration is
             // built and persisted before returning.
             if (config == null)
             {
                 config = new SignatureConfiguration();
                 config.filename = FILENAME;
                 config.Appareance = new Appearance()
                 {
                      OptionalField2 = "",
                      OptionalField3 = "",
                      Page = "",
                      OptionalField1 = "",
                      WatermarkFrom = "",
                      WatermarkName = "",
                      MarginX=0,
                      MarginY=0,
                      SignatureBoxHeight=55,
                      SignatureBoxWidth=200,
                      StampTitleType=2,
                      IncludeDate=true
                 };
                 config.Tsa = new Tsa()
                 {
                     Url ="http://tsa.timestamp-authority.example/servicioTS",
                      Active = true,
                      ShouldContinueOnError = false,
                      ShouldTryHttp = true
                 };
                 config.Providers = new List<Provider>(){
                     new Provider()
                     {
                         Hardware = System.Environment.SystemDirectory +@"\asepkcs.dll",
                         Name ="Athena Token USB",
                         Key = ProvidersKeys.Athena_Token_USB
                     },
                     new Provider()
                     {
                         Hardware = System.Environment.SystemDirectory +@"\etpkcs11.dll",
                         Name ="Safenet Token USB",
                         Key = ProvidersKeys.Safenet_Token_USB
                     },
                     new Provider()
                     {
                         Hardware = System.Environment.SystemDirectory +@"\eps2003csp11.dll",
                         Name ="Feitian ePass2003 Token",
                         Key = ProvidersKeys.Feitian_ePass2003_Token
                     }
                 };
                 config.Proxy = new ProxyConfiguration()
                 {
                     UsesProxy =false,
                     ProxyURL = "",
                     ConnectionUsername = "",
                     ConnectionPassword =""
                 };
                 config.SelectedProviderKey = ProvidersKeys.Athena_Token_USB;
                 // Stamping the current major version here keeps the check below from migrating
                 // freshly written defaults.
                 config.Version = Assembly.GetEntryAssembly().GetName().Version.Major;
                 config.CheckCrl = true;
                 config.CheckOcsp = true;
                 XmlHelper.SetXMLForObject(config, FILENAME);
             }
             // For example, with a stored Version of 1 and an app major version of 3, Migrate
             // resets the proxy and the 55x200 signature box, sets Version to 3 and saves.
             if (config.Version < Assembly.GetEntryAssembly().GetName().Version.Major)
                 config = Migrate(config);
             return config;
        }

        public String Save()
        {
            XmlHelper.SetXMLForObject(this, filename);
            return filename;
        }

        public SignatureConfiguration Reset()
        {
            
            // Deletes the stored settings so that InitConfiguration takes its default branch if
            // the read then yields null.
            File.Delete(Constants.APP_DATA_PATH+filename);
            return InitConfiguration();
        }

        public static SignatureConfiguration Migrate(SignatureConfiguration config)
        {
            
            // Settings older than version 2 get a disabled proxy and the default box size,
            // overwriting any stored values. Appareance must be non-null here.
            if (config.Version < 2)
            {
                config.Proxy = new ProxyConfiguration()
                {
                    ConnectionPassword = "",
                     ConnectionUsername ="",
                     ProxyURL ="",
                     UsesProxy = false
                };
                config.Appareance.SignatureBoxHeight = 55;
                config.Appareance.SignatureBoxWidth = 200;
            }
            config.Version = Assembly.GetEntryAssembly().GetName().Version.Major;
            // Persisting the new Version stops the same migration from running again on the next
            // start.
            config.Save();
            return config;
        }
    }
}
