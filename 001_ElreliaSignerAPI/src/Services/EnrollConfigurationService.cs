/*
 * Converts enrollment settings between the API's transfer objects and the core EnrollConfiguration
 * entity, using one AutoMapper instance built in the constructor. LoadConfiguration and
 * RestoreConfiguration get an entity from EnrollConfiguration's static methods, keep it in a field
 * and return it mapped to a DTO. SaveConfiguration maps the incoming DTO to a new entity and calls
 * that entity's Save.
 */
using AutoMapper;
using Elrelia.Signer.API.DataTransferObjects.Enroll;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.Configurations;

namespace Elrelia.Signer.API.Services
{
    public class EnrollConfigurationService : IEnrollConfigurationService
    {
        EnrollConfiguration entity;
        private IMapper mapper;

        public EnrollConfigurationService()
        {
            // Both directions are registered for the root type and for the nested proxy type, so
            // the Proxy property converts whichever way a mapping runs.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<EnrollConfiguration, EnrollConfigurationDTO>();
                cfg.CreateMap<EnrollConfigurationDTO, EnrollConfiguration>();
                cfg.CreateMap<ProxyConfigurationDTO, EnrollConfiguration.ProxyConfiguration>();
                cfg.CreateMap<EnrollConfiguration.ProxyConfiguration, ProxyConfigurationDTO>();
            });
            mapper = config.CreateMapper();
        }

        public EnrollConfigurationDTO LoadConfiguration()
        {
            entity = EnrollConfiguration.Load();
            return MapEntityToModel(entity);
        }

        public void SaveConfiguration(EnrollConfigurationDTO model)
        {
            // A new entity is built from the model, so the entity cached by Load or Restore plays
            // no part in saving.
            var newEntity = MapModelToEntity(model);
            newEntity.Save();
        }

        public EnrollConfigurationDTO MapEntityToModel(EnrollConfiguration entity)
        {
            return mapper.Map<EnrollConfiguration, EnrollConfigurationDTO>(entity);
        }

        public EnrollConfiguration MapModelToEntity(EnrollConfigurationDTO model)
        {
            return mapper.Map<EnrollConfigurationDTO, EnrollConfiguration>(model);
        }

        public EnrollConfigurationDTO RestoreConfiguration()
        {
            entity = EnrollConfiguration.Restore();
            return MapEntityToModel(entity);
        }
    }
}
