/*
 * Builds the loopback base URL that the local self-hosted server listens on, choosing the scheme
 * from the enroll configuration's HttpsMode. In HTTPS mode a free port is taken from the
 * configured safe range and SSL is then prepared for that port. Otherwise a port is taken from the
 * fixed 10011–10022 range with no extra setup.
 */
using Elrelia.Signer.API.Configuration;
using Elrelia.Signer.API.Configuration.Model;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Api.Controllers.Base;
using Elrelia.Signer.Presentation.Helpers.Conectivity;
using Elrelia.Signer.Presentation.Helpers.Network;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using Elrelia.Signer.Presentation.Modules.Configuration;
using Elrelia.Signer.Presentation.Modules.Help;
using Elrelia.Signer.Presentation.Modules.Network;
using log4net;
using Microsoft.Owin.Hosting;
using Owin;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Modules.Certificates;
using Elrelia.Signer.Presentation.Modules.Help.Reporting;
using Elrelia.Signer.Presentation.Modules.Service;

namespace Elrelia.Signer.Presentation.Helpers.SelfService
{
    /// <summary>
    /// Values start at 1, so a default zero matches none of them.
    /// </summary>
    enum BindPortResult
    {
        FREE = 1,
        INSTALLED = 2,
        BUSSY = 3
    }

    public static class UrlHelper
    {
        /// <summary>
        /// Obtiene la URL para el servidor e inicializa la configuración SSL, si aplica.
        /// </summary>
        /// <param name="config">Configuración de inicio del servidor.</param>
        /// <returns>URL para el servidor</returns>
        public static string GetUrl(EnrollConfigurationDTO config)
        {
            string protocol;
            int port;
            if (config.HttpsMode)
            {
                protocol = "https://127.0.0.1";
                port = PortHelper.GetAvailableSafePort(EnrollConfigurationDTO.minSafePort, EnrollConfigurationDTO.maxSafePort);
                // SSL setup takes the port just chosen, so it has to follow port selection.
                SslHelper.ConfigureSslEnviroment(port);
            }
            else
            {
                protocol = "http://127.0.0.1";
                port = PortHelper.GetAvailablePort(10011, 10022);
            }
            return protocol + ":" + port + "/";
        }


    }
}
