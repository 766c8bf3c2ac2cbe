using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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
        /// <summary>
        /// The local signing service program this process started, while it runs.
        /// </summary>
        private static Process service;

        /// <summary>
        /// The address the started service took: the first free one when it was started.
        /// </summary>
        private static string serviceUrl;

        /// <summary>
        /// Starts the local signing service program when services are allowed and stops it when
        /// not. AccessPaths.SignerService holds the program, or the folder it is installed in.
        /// </summary>
        public static async Task UpdateServices(ServiceConfiguration config)
        {
            await Task.Run(() =>
            {
                bool running = service != null && !service.HasExited;

                if (config.AllowServices && !running)
                {
                    string path = AccessPaths.Load().SignerService;
                    if (string.IsNullOrEmpty(path))
                        throw new InvalidOperationException("The signing service program path is not set.");
                    string program = File.Exists(path) ? path : Path.Combine(path, "Elrelia.Signer.WindowsService.exe");

                    // Under Mono a .NET program is started through the mono runtime.
                    var info = Type.GetType("Mono.Runtime") != null
                        ? new ProcessStartInfo("mono", "\"" + program + "\"")
                        : new ProcessStartInfo(program);
                    info.UseShellExecute = false;
                    info.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(program));
                    serviceUrl = UrlHelper.GetUrlAsync(config.ServiceHTTPSMode).Result;
                    service = Process.Start(info);
                }
                else if (!config.AllowServices && running)
                {
                    service.Kill();
                    service.WaitForExit();
                    service = null;
                }
            });
        }

        /// <summary>
        /// The base address of the local signing service: the one it took when this process started
        /// it, else the one it would take now (HTTPS or HTTP on a free local port); null when
        /// services are not allowed.
        /// </summary>
        public static async Task<string> GetServiceUrl(ServiceConfiguration config)
        {
            if (!config.AllowServices)
                return null;
            if (service != null && !service.HasExited)
                return serviceUrl;
            return await UrlHelper.GetUrlAsync(config.ServiceHTTPSMode);
        }

        public string Save()
        {
            XmlHelper.SetXMLForObject(this, this.filename);
            return this.filename;
        }
    }
}
