/*
 * Loads, saves and restores the enrolment configuration through two-way AutoMapper maps built once
 * in the constructor, including its nested proxy type. Unlike the signer configuration, saving
 * maps the DTO straight to a new entity, with nothing copied from the stored copy. It also keeps
 * an enrolled certificate as a string, written to, read from and deleted from an XML file by name.
 */
using AutoMapper;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.Configurations;
using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.API.Services
{
    public class EnrollService : IEnrollService
    {
        EnrollConfiguration entity;
        IMapper mapper;
        public EnrollService()
        {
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
            (MapModelToEntity(model)).Save();
        }
        public EnrollConfigurationDTO MapEntityToModel(EnrollConfiguration entity)
        {
            return mapper.Map<EnrollConfiguration, EnrollConfigurationDTO>(entity);
        }
        public EnrollConfiguration MapModelToEntity(EnrollConfigurationDTO model)
        {
            // Every DTO value, including any left null, goes into the entity that
            // `SaveConfiguration` writes.
            return mapper.Map<EnrollConfigurationDTO, EnrollConfiguration>(model);
        }

        public EnrollConfigurationDTO RestoreConfiguration()
        {
            entity = EnrollConfiguration.Restore();
            return MapEntityToModel(entity);
        }
        public void SaveEnrollCertificateData(string certificate, string filename)
        {
            // The file may name a subfolder (the enrolment process passes Certificates\<name>), which is created first.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Constants.APP_DATA_PATH + filename));
            // Writes the certificate string as an XML object under the file name, which
            // `LoadEnrollCertificateData` reads back as a string and `ClearEnrollCertificateData`
            // deletes.
            XmlHelper.SetXMLForObject(certificate, filename);
        }
        public string LoadEnrollCertificateData(string filename)
        {
            return XmlHelper.GetObjectfromXML<string>(typeof(string), filename);
        }
        public void ClearEnrollCertificateData(string filename)
        {
            XmlHelper.DeleteXMLObject(filename);
        }
    }
}
