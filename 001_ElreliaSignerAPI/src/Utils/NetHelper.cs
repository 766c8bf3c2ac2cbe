using System.Threading.Tasks;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.API.DataTransferObjects;
using AutoMapper;

namespace Elrelia.Signer.API.Utils
{
    /// <summary>
    /// The net helper.
    /// </summary>
    public static class NetHelper
    {
        /// <summary>
        /// Gets the url with the pertinent protocol.
        /// </summary>
        /// <param name="isSslMode">
        /// The is ssl mode.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static async Task<string> GetUrlAsync(bool isSslMode)
        {
            return await UrlHelper.GetUrlAsync(isSslMode);
        }

        /// <summary>
        /// Gets the configuration from an existing file.
        /// </summary>
        /// <returns>
        /// The <see cref="ConfigurationDTO"/>.
        /// </returns>
        public static ConfigurationDTO GetConfiguration()
        {
            // The configuration is loaded from file by Core.Configuration.Load. AutoMapper's
            // static Mapper must already be configured for this type pair, or Map throws.
            var config = Core.Configuration.Load();
            if (config != null)
            {
                return Mapper.Map<Core.Configuration, ConfigurationDTO>(config);
            }

            // A null from the load is returned as null rather than replaced with a default
            // configuration, so callers must check for null.
            return null;
        }
    }
}
