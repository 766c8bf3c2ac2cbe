/*
 * Lists hardware tokens and their certificates by forwarding to the service administrator together
 * with the current signature configuration. Each async method runs its synchronous twin on the
 * thread pool, and each call reads the configuration again, so configuration changes take effect
 * on the next listing.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class TokenExplorerService : ITokenExplorerService
    {
        private IConfigurationService _configurationService;
        private IServiceAdministrator _serviceAdministrator;

        public TokenExplorerService(
            IConfigurationService configurationService,
            IServiceAdministrator serviceAdministrator)
        {
            this._configurationService = configurationService;
            this._serviceAdministrator = serviceAdministrator;
        }

        public async Task<Dictionary<string, string>> ListTokensAsync()
        {
            // Task.Run keeps the listing off the calling thread; exceptions surface when the task
            // is awaited.
            return await Task.Run(() => {
                return ListTokens();
            });
        }

        public async Task<Dictionary<string, TokenDetailDTO>> ListDetailedTokensAsync()
        {
            return await Task.Run(() => {
                return ListDetailedTokens();
            });
        }

        public Dictionary<string, string> ListTokens()
        {
            return _serviceAdministrator.ListTokens(this._configurationService.getSignatureConfiguration());
        }

        public Dictionary<string, TokenDetailDTO> ListDetailedTokens()
        {
            return _serviceAdministrator.ListDetailedTokens(this._configurationService.getSignatureConfiguration());
        }

        public async Task<List<TokenCertificateDTO>> ListCertificatesInTokenAsync(string tokenId, string tokenPassword = null)
        {
            return await Task.Run(() => {
                return ListCertificatesInToken(tokenId, tokenPassword);
            });
        }

        /// <summary>
        /// The password defaults to null and is forwarded unchanged with the token id.
        /// </summary>
        public List<TokenCertificateDTO> ListCertificatesInToken(string tokenId, string tokenPassword = null)
        {
            return _serviceAdministrator.ListCertificatesInToken(tokenId, tokenPassword, this._configurationService.getSignatureConfiguration());
        }

        private Dictionary<string, string> GetDlls()
        {
            try
            {
                var config = this._configurationService.getSignatureConfiguration();

                // Keeps only providers whose key matches the selected one and maps each name to
                // its hardware value; for two such providers with the same name ToDictionary
                // throws.
                return config.Providers
                    .Where(x => x.Key == config.SelectedProviderKey)
                    .ToList()
                    .ToDictionary(x => x.Name, x=> x.Hardware);
            }
            catch
            {
                // Any failure, a duplicate name or a null configuration included, yields an empty
                // dictionary instead of an exception.
                return new Dictionary<string, string>();
            }
        }

    }
}
