/*
 * Reads and saves three configuration areas: signature, web service and enroll. Each area is
 * readable both as a transfer DTO and as a presentation model, while saving takes only the model
 * form. The signature area can also be restored, and its acro field name and selected sign
 * template can be saved one at a time.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Model;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IConfigurationService
    {
        //1. Signature configuration.
        ConfigurationDTO getSignatureConfiguration();
        SignatureConfigurationModel getSignatureConfigurationModel();

        //2. Webservice configuration.
        NetServiceDTO getWebserviceConfiguration();
        WebserviceModel getWebserviceConfigurationModel();

        //3. Enroll configuration
        EnrollConfigurationDTO getEnrollConfiguration();
        EnrollConfigurationModel getEnrollConfigurationModel();

        //Save configuration 
        void SaveSignatureConfiguration(SignatureConfigurationModel signatureConfigurationModel);
        void SaveWebserviceConfiguration(WebserviceModel webserviceConfigurationModel);
        void SaveEnrollConfiguration(EnrollConfigurationModel enrollConfigurationModel);

        //restore signature configuration
        void RestoreSignatureConfiguration();

        void SaveAcroField(string acroField);
        void SaveSelectedSignTemplate(string signTemplate);
    }
}
