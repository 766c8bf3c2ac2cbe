/*
 * Holds the state of one signing run and carries it from the wizard steps to the signing backend.
 * Steps call InitProcess to reset the run, then FinishSelectFileStep and one of the certificate
 * overloads record the choices, and Sign reads that state to sign a single file or every file in a
 * folder. The store and token overloads hand the chosen certificate to the shared
 * IServiceAdministrator, so the order of these calls decides what the administrator processes.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.Presentation.Model;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class SignProcessService : ISignProcessService
    {
        private bool _active;
        private int _currentStep;
        /// <summary>
        /// Compared against FileSelectionType in Sign; null until the file step finishes.
        /// </summary>
        private int? _fileSelectionType;
        private string _fileSource;
        private string _fileDestination;
        /// <summary>
        /// 0 means a store certificate and 1 a token certificate; GetCurrentCertificateName relies
        /// on this.
        /// </summary>
        private int? _certificateSelectionType;
        private StoreCertificateDTO _certificateFromStore;
        private TokenCertificateDTO _certificateFromToken;
        private CertificateDTO certificate;

        private IStoreCertificateExplorerService _certificateStoreExplorerService;
        private ITokenExplorerService _tokenExplorerService;
        private IServiceAdministrator _serviceAdministrator;
        private IFileExplorerService _fileExplorerService;

        public SignProcessService(
            IStoreCertificateExplorerService certificateExplorerService,
            ITokenExplorerService tokenExplorerService,
            IServiceAdministrator serviceAdministrator,
            IFileExplorerService fileExplorerService)
        {
            this._certificateStoreExplorerService = certificateExplorerService;
            this._tokenExplorerService = tokenExplorerService;
            this._serviceAdministrator = serviceAdministrator;
            this._fileExplorerService = fileExplorerService;
        }
        
        /// <summary>
        /// Clears the file and certificate choices, returns to step 1 and marks the run active.
        /// </summary>
        public void InitProcess()
        {
            this._currentStep = 1;
            this._fileSelectionType = null;
            this._fileSource = null;
            this._fileDestination = null;
            this._certificateSelectionType = null;
            this._certificateFromStore = null;
            this._certificateFromToken = null;
            this._active = true;
        }

        public void ExitProcess()
        {
            this._active = false;
        }

        public int GetCurrentStep()
        {
            return this._currentStep;
        }

        public string GetFileSource()
        {
            return this._fileSource;
        }

        public string GetFileDestination()
        {
            return this._fileDestination;
        }
              

        /// <summary>
        /// Type 0 reads the store certificate; every other value, null included, reads the token
        /// certificate.
        /// </summary>
        public string GetCurrentCertificateName() {
            return this._certificateSelectionType == 0
                ? this._certificateFromStore.Name
                : _certificateFromToken.Name;
        }

        public void SetCurrentStep(int step)
        {
            this._currentStep = step;
        }

        public void FinishSelectFileStep(int selectionType, string source, string destination)
        {
            this._fileSelectionType = selectionType;
            this._fileSource = source;
            this._fileDestination = destination;
        }

        /// <summary>
        /// Records only the selection type; the certificate index is not stored.
        /// </summary>
        public void FinishSelectCertificateStep(int selectionType, int cert)
        {
            this._certificateSelectionType = selectionType;
        }

        public void FinishSelectCertificateStep(StoreCertificateDTO certificate)
        {
            this._certificateSelectionType = 0;
            this._certificateFromStore = certificate;
            this.certificate = certificate;
            // Unlike the token overload, nothing is selected in the administrator before
            // processing.
            this._serviceAdministrator.ProcessCertificate();
        }

        public void FinishSelectCertificateStep(TokenCertificateDTO certificate)
        {
            this._certificateSelectionType = 1;
            this._certificateFromToken = certificate;
            this.certificate = certificate;
            // The token certificate is selected in the administrator first, so ProcessCertificate
            // acts after that selection.
            this._serviceAdministrator.SelectCertificateInToken(certificate);
            this._serviceAdministrator.ProcessCertificate();
        }

        public KeyValuePair<StoreCertificateDTO, string> SelectStoreCertificate()
        {
            return this._certificateStoreExplorerService.SelectCertificate();
        }

        public async Task<Dictionary<string, string>> GetTokenListAsync()
        {
            return await this._tokenExplorerService.ListTokensAsync();
        }

        public async Task<List<TokenCertificateDTO>> GetTokenCentificateListAsync(string tokenId, string password)
        {
            return await this._tokenExplorerService.ListCertificatesInTokenAsync(tokenId, password);
        }

        public string GetSignatureTitle(int TitleId)
        {
            return _serviceAdministrator.GetSignatureTitle(TitleId);
        }

        public Image GetSignatureStamp()
        {
            return _serviceAdministrator.GetSignatureStamp();
        }

        /// <summary>
        /// Runs the synchronous stamp lookup on the thread pool so a UI caller can await it without
        /// blocking.
        /// </summary>
        public Task<Image> GetSignatureStampAsync()
        {
            return Task.Run(() => {
                return GetSignatureStamp();
            });
        }

        public async Task<ResultDTO> Sign(Action<string> outputHandler)
        {
            // The output handler is registered before any backend call of this run.
            this._serviceAdministrator.RegisterEventOutput(outputHandler);

            // Any selection type other than SingleFile, null included, takes the folder branch
            // below.
            if (this._fileSelectionType == (int)FileSelectionType.SingleFile)
            {
                string fileSource = this.GetFileSource();
                string fileDestination = this.GetFileDestination();
                // The name is derived from the original source, before a remote source is replaced
                // by its downloaded local path.
                var destinationFileName = this._serviceAdministrator.GetValidFileName(fileSource);

                if (this.IsRemoteFile(fileSource))
                {
                    fileSource = this._serviceAdministrator.DownloadFile(fileSource, destinationFileName);
                }

                // A remote destination is signed into a local outbox file first and uploaded only
                // when signing reports ESignErrorType.None; otherwise the signing result is
                // returned and nothing is uploaded.
                if (this.IsRemoteFile(fileDestination))
                {
                    var localFileDestination = this._serviceAdministrator.GetOutboxPath(destinationFileName);
                    var singResult = await this._serviceAdministrator.Sign(
                        fileSource,
                        localFileDestination);
                    return singResult.SuccessState == ESignErrorType.None ?
                        await this._serviceAdministrator.UploadFile(
                            localFileDestination,
                            fileDestination)
                        : singResult;
                }

                return await this._serviceAdministrator.Sign(
                    fileSource,
                    fileDestination);
            }
            else
            {
                // The folder given as source is listed in full, so every file in it, of any
                // extension, is passed to SignMultiple.
                var filesFound = this._fileExplorerService.GetFilesFromDirectory(this._fileSource);
                var destination = this.GetFileDestination();
                List<ResultDTO> result = await this._serviceAdministrator.SignMultiple(
                    filesFound,
                    destination);

                // The first failing result wins; if all succeeded the first result is returned,
                // and an empty result list yields null. For results None, Error, None the Error
                // entry is returned.
                return result.Any(x => x.SuccessState != ESignErrorType.None) ?
                    result.FirstOrDefault(x => x.SuccessState != ESignErrorType.None) :
                    result.FirstOrDefault();
            }
        }

        public int GetSourceType()
        {
            // Value throws InvalidOperationException when no file step has finished since
            // construction or InitProcess.
            return this._fileSelectionType.Value;
        }

        public bool IsRemoteFile(string filePath) { 
            // Any path starting with http, including https, counts as remote; a local path such as
            // C:\docs\a.pdf does not, and a null path throws.
            return filePath.StartsWith("http");
        }
    }
}
