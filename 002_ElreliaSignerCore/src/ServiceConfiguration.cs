using System.IO;
using Elrelia.Signer.Core.Utils;
using Newtonsoft.Json;

namespace Elrelia.Signer.Core
{
    public class ServiceConfiguration
    {
        private static string FILENAME = "service-config";
        /// <summary>
        /// Save writes to this name, while Load always reads FILENAME.
        /// </summary>
        public string filename = FILENAME;

        public bool OriginalSetUp { get; set; }

        public bool AllowServices { get; set; }

        public bool ServiceHTTPSMode { get; set; }

        public static ServiceConfiguration Load()
        {
            // Creates the application data folder before the settings are read.
            if (!Directory.Exists(Constants.APP_DATA_PATH))
            {
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            }

            var result = XmlHelper.GetObjectfromXML<ServiceConfiguration>(typeof(ServiceConfiguration), FILENAME);

            // Null means no stored settings, so the defaults keep services off with HTTPS mode on.
            if (result == null)
            {
                result = new ServiceConfiguration();
                result.OriginalSetUp = false;
                result.AllowServices = false;
                result.ServiceHTTPSMode = true;
            }

            return result;
        }
        public static void UpdateServices(ServiceConfiguration config)
        {
           }

        public string Save()
        {
            XmlHelper.SetXMLForObject(this, this.filename);
            return this.filename;
        }
    }
}
