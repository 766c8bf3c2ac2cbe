/*
 * Translates between the API's NetServiceDTO and Core.ServiceConfiguration, which share a file
 * name, the allowed services and the HTTPS mode, and forwards loading, saving, service updates and
 * URL lookup to the core type. UpdateServices and GetActiveServiceUrl read the stored
 * configuration through Load when no model is given. Port queries go straight to PortHelper.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using System.Threading.Tasks;
using Core = Elrelia.Signer.Core;
using Utils = Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.API.Services {
    public class NetworkService : INetworkService {
        public NetServiceDTO Load() {
            Core.ServiceConfiguration serviceConfig = Core.ServiceConfiguration.Load();
            return new NetServiceDTO() {
                filename = serviceConfig.filename,
                AllowServices = serviceConfig.AllowServices,
                ServiceHTTPSMode = serviceConfig.ServiceHTTPSMode,
            };
        }

        /// <summary>
        /// Builds a fresh configuration from the three DTO fields only and persists it; the
        /// returned name is the caller's own filename.
        /// </summary>
        public string Save(NetServiceDTO model) {
            Core.ServiceConfiguration serviceConfig = new Core.ServiceConfiguration {
                filename = model.filename,
                AllowServices = model.AllowServices,
                ServiceHTTPSMode = model.ServiceHTTPSMode,
            };

            serviceConfig.Save();

            return model.filename;
        }

        public async Task UpdateServices(NetServiceDTO model = null)
        {
            if (model == null)
                model = Load();
            await Core.ServiceConfiguration.UpdateServices( new Core.ServiceConfiguration {
                filename = model.filename,
                AllowServices = model.AllowServices,
                ServiceHTTPSMode = model.ServiceHTTPSMode,
            });
        }

        public async Task<string> GetActiveServiceUrl(NetServiceDTO model = null) {
            if (model == null)
                model = Load();
            return await Core.ServiceConfiguration.GetServiceUrl(new Core.ServiceConfiguration {
                filename = model.filename,
                AllowServices = model.AllowServices,
                ServiceHTTPSMode = model.ServiceHTTPSMode,
            });
        }

        /// <summary>
        /// Runs synchronously and wraps the PortHelper.PortInUse result in an already completed
        /// task.
        /// </summary>
        public async Task<bool> CheckPortAvailability(int port) {
            return await Task.FromResult(Core.Utils.PortHelper.PortInUse(port));
        }

        public async Task<int> FindAvailablePort(int minPort, int maxPort, bool safePort = false) {
            int availablePort = -1;
            // The safe search gets an empty list as its third argument, and the plain search
            // covers the same range. Nothing is awaited, so the task completes before returning.
            if (safePort) {
                availablePort = Core.Utils.PortHelper.GetAvailableSafePort(minPort, maxPort, new System.Collections.Generic.List<int>());
            } else {
                availablePort = Core.Utils.PortHelper.GetAvailablePort(minPort, maxPort);
            }
            return availablePort;

        }
    }
}
