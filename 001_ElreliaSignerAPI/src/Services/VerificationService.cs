/*
 * Runs document verification and file hashing for the API layer. Verify follows the signing
 * pattern: a null configuration falls back to the stored one and is mapped to Core.Configuration.
 * A new Core.VerifyWorker then produces a core Result, which is mapped to ResultDTO. Hashing maps
 * the API hash enum to the core enum and defers to FileHashHelper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.Stamp;
using Elrelia.Signer.Core.Certificates;

namespace Elrelia.Signer.API.Services
{
    public class VerificationService : IVerificationService {

        private IConfigurationService ConfigurationService { get; set; }

        private IMapperService _mapperService;

        public VerificationService(IConfigurationService configurationService, IMapperService mapperService)
        {
            ConfigurationService = configurationService;
            _mapperService = mapperService;
        }


        /// <summary>
        /// Unlike Sign, this has no try/catch, so an exception from VerifyWorker reaches the
        /// awaiting caller. certificatePath is forwarded as given, null when omitted.
        /// </summary>
        public async Task<ResultDTO> Verify(string filePath, ConfigurationDTO config, string certificatePath = null)
        {
            if (config == null)
                config = ConfigurationService.LoadConfiguration();

            Core.Configuration configuration = _mapperService.Map<ConfigurationDTO, Core.Configuration>(config);

            Core.VerifyWorker verifier = new Core.VerifyWorker();
            var result = await verifier.Verify(filePath, configuration, certificatePath); //Actual verify code.
            return _mapperService.Map<Core.DataStructures.Result, ResultDTO>(result);
            
        }


        /// <summary>
        /// Uses SHA1 when no algorithm is given. The enum is mapped first because FileHashHelper
        /// takes the core type.
        /// </summary>
        public Dictionary<string, string> GetHashForSource(string filePath, HashAlgorithm algorithm = HashAlgorithm.SHA1)
        {
            var coreAlgorithm = _mapperService.Map<HashAlgorithm, Core.Utils.HashAlgorithm>(algorithm);
            return Core.Utils.FileHashHelper.GetFileHash(filePath, coreAlgorithm);
        }

        public bool IsDirectory(string filePath)
        {
            return Core.Utils.FileHashHelper.IsDirectory(filePath);
        }
    }
}
