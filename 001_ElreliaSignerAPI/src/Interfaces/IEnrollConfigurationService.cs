/*
 * Declares the enrollment configuration operations: saving a given DTO, and loading or restoring a
 * configuration, both of which return it as a DTO.
 */
using Elrelia.Signer.API.DataTransferObjects.Enroll;

namespace Elrelia.Signer.API.Interfaces
{
    public interface IEnrollConfigurationService
    {
        void SaveConfiguration(EnrollConfigurationDTO newModel);
        EnrollConfigurationDTO LoadConfiguration();
        EnrollConfigurationDTO RestoreConfiguration();
    }
}
