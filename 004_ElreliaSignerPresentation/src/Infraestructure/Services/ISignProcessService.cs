using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System;
using System.Drawing;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    /// <summary>
    /// Drives the signing wizard: select the file, then the certificate, then the stamp, then sign.
    /// </summary>
    public interface ISignProcessService
    {
        //1. Process control actions
        void InitProcess();
        void ExitProcess();

        //2. Process properties
        int GetCurrentStep();
        string GetFileSource();
        string GetFileDestination();
        string GetCurrentCertificateName();
        int GetSourceType();

        //3. Selection Actions
        void FinishSelectFileStep(int selectionType, string source, string destination);

        /// <summary>
        /// Returns the chosen store certificate together with a string.
        /// </summary>
        KeyValuePair<StoreCertificateDTO, string>  SelectStoreCertificate();
        Task<Dictionary<string, string>> GetTokenListAsync();
        /// <summary>
        /// The token password is needed to list the certificates on that token.
        /// </summary>
        Task <List<TokenCertificateDTO>> GetTokenCentificateListAsync(string tokenId, string password);
      //4. Select Certificate actions
        void FinishSelectCertificateStep(StoreCertificateDTO certificate);
        void FinishSelectCertificateStep(TokenCertificateDTO certificate);

      //5. Select Document actions
        string GetSignatureTitle(int TitleId);
        Image GetSignatureStamp();

        Task<Image> GetSignatureStampAsync();
        void SetCurrentStep(int step);

        /// <summary>
        /// Realiza el proceso de firma y retorna su resultado.
        /// </summary>
        /// <param name="outputHandler">Manejador de salida de datos.</param>
        /// <returns>Resultado del proceso de firma</returns>
        Task<ResultDTO> Sign(Action<String> outputHandler);

    }
}
