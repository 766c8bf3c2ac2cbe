/*
 * Declares save, load and restore for the main configuration, the restriction-level map, and
 * directory setters. The services call LoadConfiguration whenever they are given no model.
 */
using Elrelia.Signer.API.DataTransferObjects;
using System.Collections.Generic;

namespace Elrelia.Signer.API.Interfaces
{
    public interface IConfigurationService
    {
        void SaveConfiguration(ConfigurationDTO newModel);

        ConfigurationDTO LoadConfiguration();

        ConfigurationDTO RestoreConfiguration();

        Dictionary<int, string> GetRestrictionLevels();

        void SetApplicationDirectory(string localExecutableFile);
        void SetServiceDirectory(string localExecutableFile);
    }
}
