/*
 * Builds one AutoMapper configuration in the constructor and exposes a single generic Map call
 * that callers such as ReportingService use to convert between core signer objects and their DTOs.
 * The certificate and store maps pull nested certificate fields into flat strings or a number.
 * Most other pairs are registered in both directions and match by property name. The hash
 * algorithm map runs only from the DTO to the core type.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.API.Interfaces;
using AutoMapper;
using Utils = Elrelia.Signer.Core.Utils;
using Core = Elrelia.Signer.Core;
using Logger = Elrelia.Signer.Core.Utils.CRLogger;
using Status = Elrelia.Signer.Core.DataStructures.Result;
using Elrelia.Signer.Core.Certificates;
using Org.BouncyCastle.X509;

namespace Elrelia.Signer.API.Services {
    public class MapperService : IMapperService {
        /// <summary>
        /// Assigned only in the constructor, so every Map call uses the same configuration.
        /// </summary>
        private IMapper _mapper;

        public MapperService() {
            // In the certificate maps, Description comes from the issuer name, SubjectDN comes
            // from the subject, and the token serial number is read through LongValue as a long.
            var config = new MapperConfiguration(cfg => {
                // Certficate Mapper
                cfg.CreateMap<CertificateToken, TokenCertificateDTO>()
                .ForMember(dest => dest.SubjectDN, opt => opt.MapFrom(src => src.SigningCertificate.SubjectDN.ToString()))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.SigningCertificate.IssuerDN.ToString()))
                .ForMember(dest => dest.SerialNumber, opt => opt.MapFrom(src => src.SigningCertificate.SerialNumber.LongValue));

                // Store Mapper
                cfg.CreateMap<CertificateStore, StoreCertificateDTO>()
                .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.StoreCertificate.FriendlyName))
                .ForMember(dest => dest.SubjectDN, opt => opt.MapFrom(src => src.StoreCertificate.Subject))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.StoreCertificate.Issuer));

                // Config Mapper
                cfg.CreateMap<Core.Configuration, ConfigurationDTO>();
                cfg.CreateMap<ConfigurationDTO, Core.Configuration>();
                
                // Appearance Mapper
                cfg.CreateMap<Core.Appearance, AppearanceDTO>();
                cfg.CreateMap<AppearanceDTO, Core.Appearance>();

                // TSA Mapper
                cfg.CreateMap<TsaDTO, Core.Tsa>();
                cfg.CreateMap<Core.Tsa, TsaDTO>();

                // Proxy Mapper
                cfg.CreateMap<ProxyConfigurationDTO, Core.ProxyConfiguration>();
                cfg.CreateMap<Core.ProxyConfiguration, ProxyConfigurationDTO>();

                // Result Mapper
                cfg.CreateMap<ResultDTO, Status>();
                cfg.CreateMap<Status, ResultDTO>();

                // Report Mapper
                cfg.CreateMap<ReportExpandedDTO, ReportDTO>();
                cfg.CreateMap<ReportDTO, ReportExpandedDTO>();
                
                // Reports map between three shapes: short DTO, expanded DTO and the logger's own
                // Report model, each in both directions. ReportingService also maps whole
                // List<Report> values, and AutoMapper handles those through these element maps.
                cfg.CreateMap<ReportExpandedDTO, Logger.Models.Report>();
                cfg.CreateMap<Logger.Models.Report, ReportExpandedDTO>();

                cfg.CreateMap<ReportDTO, Logger.Models.Report>();
                cfg.CreateMap<Logger.Models.Report, ReportDTO>();

                // SignTemplate Mapper
                cfg.CreateMap<Core.SignTemplate, SignTemplateDTO>();
                cfg.CreateMap<SignTemplateDTO, Core.SignTemplate>();

                // SignTemplateKeys Mapper
                cfg.CreateMap<Core.SignTemplateKeys, SignTemplateKeysDTO>();
                cfg.CreateMap<SignTemplateKeysDTO, Core.SignTemplateKeys>();

                // HashAlgorithm Mapper
                cfg.CreateMap<DataTransferObjects.HashAlgorithm, Core.Utils.HashAlgorithm>();

            });
            
            // Pairs not registered above, such as core HashAlgorithm back to the DTO type, have no
            // map, so Map fails for them when it is called.
            _mapper = config.CreateMapper();
        }

        /// <summary>
        /// S is the source type and T the destination type; the result is a new T filled from model
        /// by the shared configuration.
        /// </summary>
        public T Map<S,T>(S model) {
            return _mapper.Map<S,T>(model);
        }
        
    }
}
