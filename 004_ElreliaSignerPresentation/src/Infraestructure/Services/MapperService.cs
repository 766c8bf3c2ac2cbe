/*
 * Converts between presentation models and API data transfer objects through a single AutoMapper
 * mapper built in the constructor. Most maps copy members directly. The appearance maps scale
 * positions and sizes by a shared factor. They also wrap integer codes into key/value pairs with
 * null values, and the restriction level becomes a tuple with empty strings. The scaling lambdas
 * call instance methods that read the factor field each time a map runs, so
 * SetMeasureConvertFactor changes the results of later Map calls.
 */
using AutoMapper;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Model;
using log4net;
using System;
using System.Windows;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class MapperService : IMapperService
    {
        private IMapper _mapper;
        /// <summary>
        /// Multiplier from DTO measures to pixels; the default of 1 leaves sizes unchanged. A
        /// factor of zero makes convertFromPixels divide by zero, which gives infinity or NaN
        /// rather than an exception.
        /// </summary>
        private double measureConvertFactor = 1d;
        public MapperService()
        {
            var config = new MapperConfiguration(cfg => {
                cfg.CreateMap<SignatureConfigurationModel, ConfigurationDTO>()
                .ForMember(dest => dest.Appareance, opt => opt.MapFrom(src => src.Appearance))
                .ForMember(dest => dest.RestrictionLevel, opt => opt.MapFrom(src => src.RestrictionLevel.Item1))
                .ForMember(dest => dest.SignTemplates, opt => opt.MapFrom(src => src.SignTemplates));

                cfg.CreateMap<ConfigurationDTO, SignatureConfigurationModel>()
                .ForMember(dest => dest.Appearance, opt => opt.MapFrom(src => src.Appareance))
                .ForMember(dest => dest.RestrictionLevel, opt => opt.MapFrom(src => new Tuple<int, string, string>(src.RestrictionLevel,"","")))
                .ForMember(dest => dest.SignTemplates, opt => opt.MapFrom(src => src.SignTemplates));
               

                cfg.CreateMap<AppearanceDTO, AppearanceModel>()
                .ForMember(dest => dest.PositionX, opt => opt.MapFrom(src => convertToPixels(src.PositionX)))
                .ForMember(dest => dest.PositionY, opt => opt.MapFrom(src => convertToPixels(src.PositionY)))
                .ForMember(dest => dest.Width, opt => opt.MapFrom(src => convertToPixels(src.SignatureBoxWidth)))
                .ForMember(dest => dest.Height, opt => opt.MapFrom(src => convertToPixels((src.SignatureBoxHeight))))
                .ForMember(dest => dest.Page, opt => opt.MapFrom(src => new System.Collections.Generic.KeyValuePair<int, object>(int.Parse(src.Page), null)))
                .ForMember(dest => dest.StampTitleType, opt => opt.MapFrom(src => new System.Collections.Generic.KeyValuePair<int, object>(src.StampTitleType, null)))
                .ForMember(dest => dest.TemplateID, opt => opt.MapFrom(src => new System.Collections.Generic.KeyValuePair<int, object>(src.TemplateID, null)));
               
                cfg.CreateMap<AppearanceModel, AppearanceDTO>()
                .ForMember(dest => dest.PositionX, opt => opt.MapFrom(src => convertFromPixels(src.PositionX).ToString()))
                .ForMember(dest => dest.PositionY, opt => opt.MapFrom(src => convertFromPixels(src.PositionY).ToString()))
                .ForMember(dest => dest.Page, opt => opt.MapFrom(src => src.Page.Key.ToString()))
                .ForMember(dest => dest.SignatureBoxWidth, opt => opt.MapFrom(src => convertFromPixels(src.Width)))
                .ForMember(dest => dest.SignatureBoxHeight, opt => opt.MapFrom(src => convertFromPixels(src.Height)))
                .ForMember(dest => dest.StampTitleType, opt => opt.MapFrom(src => src.StampTitleType.Key))
                .ForMember(dest => dest.TemplateID, opt => opt.MapFrom(src => src.TemplateID.Key));

                cfg.CreateMap<TsaModel, TsaDTO>();
                cfg.CreateMap<TsaDTO, TsaModel>();
                // The proxy flag has different names on each side, so it is mapped explicitly in
                // both directions.
                cfg.CreateMap<ProxyModel, ProxyConfigurationDTO>().ForMember(dest=>dest.UsesProxy, opt=>opt.MapFrom(src=>src.Active));
                cfg.CreateMap<ProxyConfigurationDTO, ProxyModel>().ForMember(dest=>dest.Active, opt=>opt.MapFrom(src=>src.UsesProxy));
                cfg.CreateMap<NetServiceDTO, WebserviceModel>();
                cfg.CreateMap<WebserviceModel, NetServiceDTO>();
                // Children fill ExpandedReport; no reverse map is configured, so mapping a
                // ReportTreeModel to the DTO fails.
                cfg.CreateMap<ReportExpandedDTO, ReportTreeModel>().ForMember(dest => dest.ExpandedReport, opt => opt.MapFrom(src => src.Children));
                cfg.CreateMap<SignTemplateDTO, SignTemplateModel>();
                cfg.CreateMap<SignTemplateModel, SignTemplateDTO>();

                cfg.CreateMap<SignTemplateKeysModel, SignTemplateKeysDTO>();
                cfg.CreateMap<SignTemplateKeysDTO, SignTemplateKeysModel>();
            });

            _mapper = config.CreateMapper();
        }

        /// <summary>
        /// Type parameters are target first, then source, the reverse of the AutoMapper call order.
        /// </summary>
        public T Map<T, S>(S model)
        {
            return _mapper.Map<S, T>(model);
        }

        private double convertToPixels(double measure)
        {
            return measure*measureConvertFactor;
        }

        /// <summary>
        /// Inverse of convertToPixels under the same factor, so a value scaled up and back returns
        /// to its original within floating-point rounding.
        /// </summary>
        private double convertFromPixels(double measure)
        {
            return measure / measureConvertFactor;
        }
        /// <summary>
        /// Affects every later Map call on this instance, because the mapping lambdas read the
        /// field at map time.
        /// </summary>
        public void SetMeasureConvertFactor(double factor)
        {
          measureConvertFactor =  factor;
        }

        public double GetMeasureConvertFactor()
        {
            return measureConvertFactor;
        }

    }
}
