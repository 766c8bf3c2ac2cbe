/*
 * Declares a service contract with three operations on a path: asynchronous verification against a
 * configuration and an optional certificate path, hashing into string pairs, and a directory test.
 */
using Elrelia.Signer.API.DataTransferObjects;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elrelia.Signer.API.Interfaces
{
    public interface IVerificationService
    {
        Task<ResultDTO> Verify(string filePath, ConfigurationDTO config, string certificatePath = null);
        Dictionary<string, string> GetHashForSource(string filePath, HashAlgorithm algorithm = HashAlgorithm.SHA1);
        bool IsDirectory(string filePath);
    }
}
