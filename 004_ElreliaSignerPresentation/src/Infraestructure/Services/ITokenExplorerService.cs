/*
 * Lists hardware tokens by identifier, either as plain strings or as detailed DTOs, and lists the
 * certificates on one token, in synchronous and asynchronous forms.
 */
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface ITokenExplorerService
    {
        Task<Dictionary<string, string>> ListTokensAsync();
        Task<Dictionary<string, TokenDetailDTO>> ListDetailedTokensAsync();
        Dictionary<string, string> ListTokens();
        /// <summary>
        /// The token password defaults to null, so callers may omit it.
        /// </summary>
        Task<List<TokenCertificateDTO>> ListCertificatesInTokenAsync(string tokenId, string tokenPassword = null);
        List<TokenCertificateDTO> ListCertificatesInToken(string tokenId, string tokenPassword = null);

    }
}
