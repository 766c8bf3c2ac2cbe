/*
 * Keeps the signature, web service and enroll configurations that the service administrator loads,
 * and maps them to and from presentation models. Each getter loads its DTO on first use and reuses
 * the cached copy afterwards, so the DTO getter and model getter of one kind share one instance.
 * Save methods replace the cache with the mapped model before persisting it, so later reads return
 * what was saved without reloading. RestoreSignatureConfiguration swaps the cached signature
 * configuration for whatever the administrator returns.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Model;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Cached signature settings, null until a getter, restore or save fills it; while null,
        /// SaveAcroField and SaveSelectedSignTemplate do nothing.
        /// </summary>
        private ConfigurationDTO signatureConfiguration;
        private NetServiceDTO webserviceConfiguration;
        private EnrollConfigurationDTO enrollConfiguration;

        private IMapperService _mapperService;
        private IServiceAdministrator _serviceAdministrator;

        public ConfigurationService(IMapperService mapperService, IServiceAdministrator serviceAdministrator)
        {
            _mapperService = mapperService;
            _serviceAdministrator = serviceAdministrator;
        }

        /// <summary>
        /// Returns the cached DTO itself, so caller edits change the cache that the single-field
        /// save methods later persist.
        /// </summary>
        public ConfigurationDTO getSignatureConfiguration()
        {
            if (signatureConfiguration == null)
            {
                signatureConfiguration = _serviceAdministrator.LoadConfiguration();
            }

            return signatureConfiguration;
        }

        public SignatureConfigurationModel getSignatureConfigurationModel()
        {
            if (signatureConfiguration == null)
            {
                signatureConfiguration = _serviceAdministrator.LoadConfiguration();
            }

            // Map takes the target type first and the source type second; here the cached DTO is
            // turned into a signature model.
            return this._mapperService.Map<SignatureConfigurationModel, ConfigurationDTO>(signatureConfiguration);
        }

        public void RestoreSignatureConfiguration()
        {
            // Unlike the getters, this always replaces the cache, even when a configuration was
            // already loaded.
            signatureConfiguration = _serviceAdministrator.RestoreConfiguration();
        }

        public void SaveSignatureConfiguration(SignatureConfigurationModel signatureConfigurationModel)
        {
            // The cache is assigned before saving, so it holds the mapped values even if the save
            // call throws.
            this.signatureConfiguration = this._mapperService.Map<ConfigurationDTO, SignatureConfigurationModel>(signatureConfigurationModel);
            _serviceAdministrator.SaveConfiguration(this.signatureConfiguration);
        }

        public NetServiceDTO getWebserviceConfiguration()
        {
            if (webserviceConfiguration == null)
            {
                webserviceConfiguration = _serviceAdministrator.GetServiceConfiguration();
            }

            return webserviceConfiguration;
        }

        public WebserviceModel getWebserviceConfigurationModel()
        {
            if (webserviceConfiguration == null)
            {
                webserviceConfiguration = _serviceAdministrator.GetServiceConfiguration();
            }

            return this._mapperService.Map<WebserviceModel, NetServiceDTO>(webserviceConfiguration);
        }

        public void SaveWebserviceConfiguration(WebserviceModel webserviceConfigurationModel)
        {
            // Same pattern as the signature save: map the model to a DTO, cache it, then apply it
            // through the administrator.
            this.webserviceConfiguration = this._mapperService.Map<NetServiceDTO, WebserviceModel>(webserviceConfigurationModel);
            _serviceAdministrator.ApplyServiceConfiguration(this.webserviceConfiguration);
        }

        public EnrollConfigurationDTO getEnrollConfiguration()
        {
            if (this.enrollConfiguration == null)
            {
                enrollConfiguration = _serviceAdministrator.LoadEnrollConfiguration();
            }

            return enrollConfiguration;
        }

        public EnrollConfigurationModel getEnrollConfigurationModel()
        {
            if (this.enrollConfiguration == null)
            {
                enrollConfiguration = _serviceAdministrator.LoadEnrollConfiguration();
            }

            return this._mapperService.Map<EnrollConfigurationModel, EnrollConfigurationDTO>(this.enrollConfiguration);
        }

        public void SaveEnrollConfiguration(EnrollConfigurationModel enrollConfigurationModel)
        {
            this.enrollConfiguration = this._mapperService.Map<EnrollConfigurationDTO, EnrollConfigurationModel>(enrollConfigurationModel);
            _serviceAdministrator.SaveEnrollConfiguration(this.enrollConfiguration);
        }

        /// <summary>
        /// Changes only the acro field of the cached configuration and saves the whole DTO; calls
        /// made before any load or save are ignored.
        /// </summary>
        public void SaveAcroField(string acroField)
        {
            if(signatureConfiguration != null)
            {
                this.signatureConfiguration.AcroField = acroField;
                _serviceAdministrator.SaveConfiguration(this.signatureConfiguration);
            }
        }

        public void SaveSelectedSignTemplate(string signTemplate)
        {
            if (signatureConfiguration != null)
            {
                // Writes into the cached appearance settings, so the loaded configuration must
                // have Appareance set.
                this.signatureConfiguration.Appareance.SeletedSignTemplate = signTemplate;
                _serviceAdministrator.SaveConfiguration(this.signatureConfiguration);
            }
        }
    }
}
