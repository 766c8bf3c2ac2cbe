/*
 * Loads, saves and restores the signer configuration, converting between Core types and DTOs with
 * AutoMapper maps built once in the constructor. Saving maps the DTO to a new entity and then
 * copies two TSA flags back from the stored configuration, so the DTO cannot change them. It also
 * lists restriction levels by number and records directories in the stored access paths.
 */
using AutoMapper;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Utils;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.API.Services
{
    public class ConfigurationService : IConfigurationService
    {
        Configuration entity;
        IMapper mapper;

        public ConfigurationService()
        {
            // Maps both ways for each nested type as well, so nested objects such as appearance,
            // templates, TSA and proxy settings map with the root.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<Configuration, ConfigurationDTO>();
                cfg.CreateMap<ConfigurationDTO, Configuration>();

                cfg.CreateMap<Appearance, AppearanceDTO>();
                cfg.CreateMap<AppearanceDTO, Appearance>();

                cfg.CreateMap<SignTemplate, SignTemplateDTO>();
                cfg.CreateMap<SignTemplateDTO, SignTemplate>();

                cfg.CreateMap<SignTemplateKeys, SignTemplateKeysDTO>();
                cfg.CreateMap<SignTemplateKeysDTO, SignTemplateKeys>();

                cfg.CreateMap<TsaDTO, Tsa>();
                cfg.CreateMap<Tsa, TsaDTO>();

                cfg.CreateMap<ProxyConfigurationDTO, ProxyConfiguration>();
                cfg.CreateMap<ProxyConfiguration, ProxyConfigurationDTO>();
            });

            mapper = config.CreateMapper();
        }

        public ConfigurationDTO LoadConfiguration()
        {
            entity = Configuration.Load();
            return MapEntityToModel(entity);
        }
        public void SaveConfiguration(ConfigurationDTO model)
        {
            (MapModelToEntity(model)).Save();
        }
        public ConfigurationDTO MapEntityToModel(Configuration entity)
        {
            return mapper.Map<Configuration, ConfigurationDTO>(entity);
        }
        public Configuration MapModelToEntity(ConfigurationDTO model)
        {
            // Reloads the stored configuration at save time, so the protected values come from
            // what is saved now, not from an earlier load.
            entity = Configuration.Load();
            var mappedEntity = mapper.Map<ConfigurationDTO, Configuration>(model);
            return ResolveProtectedProperties(mappedEntity, entity);
        }

        public Configuration ResolveProtectedProperties(Configuration updatedEntity, Configuration baseEntity)
        {
            // Needs `Tsa` to be non-null on both entities.
            updatedEntity.Tsa.ShouldTryHttp = baseEntity.Tsa.ShouldTryHttp;
            updatedEntity.Tsa.ShouldContinueOnError = baseEntity.Tsa.ShouldContinueOnError;

            return updatedEntity;
        }

        public ConfigurationDTO RestoreConfiguration()
        {
            entity = Configuration.Restore();
            return MapEntityToModel(entity);
        }

        public Dictionary<int, string> GetRestrictionLevels()
        {
            // `Enum.GetValues` returns aliased members separately, so two names with one value
            // would make `Add` throw.
            var values = Enum.GetValues(typeof(RestrictionLevels));
            var dictionary = new Dictionary<int, string>();

            foreach (var value in values)
            {
                // A member whose underlying value is 2 gives the entry 2 → its name.
                dictionary.Add((int)value, Enum.GetName(typeof(RestrictionLevels), value));
            }
            return dictionary;
        }

        public void SetApplicationDirectory(string assemblyDirectoryPath)
        {
            // Loads, changes and saves the paths, so the other stored directory is kept as it was.
            var paths = AccessPaths.Load();
            paths.SignerPresentation = assemblyDirectoryPath;
            paths.Save();
        }
        public void SetServiceDirectory(string assemblyDirectoryPath)
        {
            var paths = AccessPaths.Load();
            paths.SignerService = assemblyDirectoryPath;
            paths.Save();
        }
    }
}
