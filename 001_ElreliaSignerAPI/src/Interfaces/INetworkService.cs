using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.API.Interfaces
{
    public interface INetworkService
    {

        /// <summary>
        /// Save returns a string describing the saved outcome, not the model.
        /// </summary>
        NetServiceDTO Load();

        String Save(NetServiceDTO model);


        /// <summary>
        /// Contact internet sources to check for updated servers. Then store the first working server in the service setup. 
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        Task UpdateServices(NetServiceDTO model = null);

        /// <summary>
        /// A null model means the persisted service configuration is used.
        /// </summary>
        Task<String> GetActiveServiceUrl(NetServiceDTO model = null);
    }
}
