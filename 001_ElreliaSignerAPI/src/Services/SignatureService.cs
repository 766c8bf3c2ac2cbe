/*
 * Connects API-level DTOs to the core signer. Each configuration-dependent method takes an
 * optional ConfigurationDTO, falls back to the stored configuration, and maps it to
 * Core.Configuration through the mapper. It then pairs that configuration with whatever
 * certificate the certificate service reports as selected. Signing runs in a new Core.SignWorker
 * on each call, and the core Result objects are mapped back to ResultDTO. Preview, page size and
 * path methods pass straight through to PdfHelper and FileHelper. A missing certificate is handled
 * differently in each method, as noted on each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.Stamp;
using Elrelia.Signer.Core.Certificates;

namespace Elrelia.Signer.API.Services
{
    public class SignatureService : ISignatureService
    {
        private ICertificateService CertificateService { get; set; }
        private IConfigurationService ConfigurationService { get; set; }

        private IMapperService _mapperService;

        /// <summary>
        /// Keeps the injected services for the life of this instance; no method replaces them.
        /// </summary>
        public SignatureService(ICertificateService certificateService, IConfigurationService configurationService, IMapperService mapperService)
        {
            CertificateService = certificateService;
            ConfigurationService = configurationService;
            _mapperService = mapperService;
        }


        /// <summary>
        /// Builds the title text from the mapped configuration and the selected certificate, and
        /// throws when no certificate is selected instead of returning null.
        /// </summary>
        public string GetSignatureTitle(ConfigurationDTO model = null)
        {
            // A null model means the persisted configuration is used, so callers can omit it to
            // work with saved settings; the same fallback recurs in every method below that takes
            // a model.
            if(model == null)
                model = ConfigurationService.LoadConfiguration();

            // StampHelper works on Core.Configuration rather than the DTO, so this mapping must
            // come before any helper call.
            Core.Configuration config = _mapperService.Map<ConfigurationDTO, Core.Configuration>(model);

            Certificate certificate = CertificateService.GetSelectedCertificate();

            if (certificate == null)
            {
                throw new Exception("No certificate selected.");
            }

            return StampHelper.GetTitle(config, certificate);
        }

        /// <summary>
        /// Only a missing certificate throws here. Any exception while drawing is swallowed and
        /// null is returned, so callers must handle a null Image.
        /// </summary>
        public Image GetSignatureStamp(ConfigurationDTO model = null)
        {
            if (model == null)
                model = ConfigurationService.LoadConfiguration();

            Core.Configuration config = _mapperService.Map<ConfigurationDTO, Core.Configuration>(model);

            Certificate certificate = CertificateService.GetSelectedCertificate();
            if (certificate == null)
            {
                throw new Exception("No certificate selected.");
            }

            try
            {
                return StampHelper.GetStampDrawing(config, certificate);

            }
            catch
            {
                return null;               
            }

            
        }

        /// <summary>
        /// Not declared on ISignatureService, so it is reachable only through this concrete type.
        /// It needs no certificate because StampHelper.GetAcroFields takes only the configuration.
        /// </summary>
        public object GetAcroFields(ConfigurationDTO model = null)
        {
            if (model == null)
                model = ConfigurationService.LoadConfiguration();

            Core.Configuration config = _mapperService.Map<ConfigurationDTO, Core.Configuration>(model);
            return StampHelper.GetAcroFields(config);
        }

        /// <summary>
        /// Delegates to PdfHelper.LoadImage and returns the string it gives back; pageNumber passes
        /// through unchanged.
        /// </summary>
        public string GetPagePreview(string sourcePath, int pageNumber)
        {
            return PdfHelper.LoadImage(sourcePath, pageNumber);
        }

        public string GetPrependedFilePath(string source, string prependText)
        {
            return FileHelper.GetPrependedFilePath(source, prependText);
        }

        public string GetPrependedDirectoryPath(string source, string prependDirectory, string prependText)
        {
            return FileHelper.GetPrependedDirectoryPath(source, prependDirectory, prependText);
        }

        public void BeginTransaction()
        {
        }

        public void EndTransaction()
        {
        }

        /// <summary>
        /// Reports a missing certificate or an exception from the core signer as a fail-state
        /// ResultDTO instead of throwing, so callers check SuccessState rather than catch.
        /// </summary>
        public async Task<ResultDTO> Sign(string source, string destination, ConfigurationDTO model = null)
        {
            
            if (model == null)
                model = ConfigurationService.LoadConfiguration();

            Core.Configuration configuration = _mapperService.Map<ConfigurationDTO, Core.Configuration>(model);

            Core.SignWorker signer = new Core.SignWorker();
            Certificate certificate = CertificateService.GetSelectedCertificate();

            // The failure passes APIMissingCertificate (1001) to the core Result constructor, with
            // a fail state, a message and a matching exception, and is then mapped to ResultDTO.
            if(certificate == null){
                return _mapperService.Map<Core.DataStructures.Result,ResultDTO>(new Core.DataStructures.Result((int)ResultDTO.ResultCodes.APIMissingCertificate)
                    { 
                        SuccessState = Core.DataStructures.Result.RESULT_FAIL,
                        Message = "No certificate provided.",
                        HandledException = new Exception("No certificate provided."),
                    });
            }

            // Exceptions from the core signer are caught and placed in HandledException, so the
            // caller gets a fail-state result.
            try
            {
                var result = await signer.Sign(source, destination, certificate, configuration); //Actual signature code.
                return _mapperService.Map<Core.DataStructures.Result, ResultDTO>(result);
            }
            catch (Exception ex)
            {
                var result = new Core.DataStructures.Result() //Catch unhandled errors.
                {
                    SuccessState = Core.DataStructures.Result.RESULT_FAIL,
                    Message = "Fatal error ocurred during multisign process.",
                    HandledException = ex,
                };
                return _mapperService.Map<Core.DataStructures.Result, ResultDTO>(result);

            }
        }

        /// <summary>
        /// Throws at once on a null or empty list, before any configuration is loaded. Unlike Sign,
        /// it also throws when no certificate is selected.
        /// </summary>
        public async Task<List<ResultDTO>> SignMultiple(List<string> multipleSource, string destination, ConfigurationDTO model = null)
        {
            if (multipleSource == null || multipleSource.Count == 0)
            {
                throw new Exception("No files for signing selected.");
            }

            if (model == null)
                model = ConfigurationService.LoadConfiguration();

            Core.Configuration configuration = _mapperService.Map<ConfigurationDTO, Core.Configuration>(model);
           
            Core.SignWorker signer = new Core.SignWorker();
            Certificate certificate = CertificateService.GetSelectedCertificate();

            if (certificate == null)
            {
                throw new Exception("No certificate selected.");
            }
            
            List<Core.DataStructures.Result> results = null;

            // If the core call throws, the whole batch is replaced by a one-element failure list,
            // so the result count need not match the source count. For example, three sources plus
            // a thrown exception yield a list of one.
            try
            {
                results = await signer.SignMultiple(multipleSource, certificate, configuration, destination); //Actual signature code.
            }
            catch (Exception ex)
            {
                results = new List<Core.DataStructures.Result>();
                results.Add(new Core.DataStructures.Result() //Catch unhandled errors.
                {
                    SuccessState = Core.DataStructures.Result.RESULT_FAIL,
                    Message = "Fatal error ocurred during multisign process.",
                    HandledException = ex,
                });
            }
            
            return _mapperService.Map<List<Core.DataStructures.Result>,List<ResultDTO>>(results);
        }


        /// <summary>
        /// Passes through to PdfHelper.GetPageSize; IServiceAdministrator documents the tuple as
        /// width, then height.
        /// </summary>
        public Tuple<double, double> GetPageSize(string sourcePath)
        {
            return PdfHelper.GetPageSize(sourcePath);
        }

    }
}
