using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core.Utils.CRLogger;

using Properties = Elrelia.Signer.API.Properties;
using Elrelia.Signer.Core.Utils;
using HashAlgorithm = Elrelia.Signer.API.DataTransferObjects.HashAlgorithm;

namespace Elrelia.Signer.API
{
    /// <summary>
    /// The service administrator.
    /// </summary>
    public class ServiceAdministrator : IServiceAdministrator
    {
        /// <summary>
        /// These fields are assigned once in the constructor. Each holds the container's single
        /// instance of its service, so calls made through this facade and calls made on the service
        /// directly act on the same state.
        /// </summary>
        private ICertificateService CertificateService;
        private ISignatureService SignatureService;
        private IConfigurationService ConfigurationService;
        private INetworkService NetworkService;
        private IReportingService ReportingService;
        private IVerificationService VerificationService;
        private ISecurityService SecurityService;
        private IEnrollService EnrollService;
        private IFileTransferService FileTransferService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceAdministrator"/> class.
        /// </summary>
        /// <param name="certificateService">
        /// The certificate service.
        /// </param>
        /// <param name="signatureService">
        /// The signature service.
        /// </param>
        /// <param name="configurationService">
        /// The configuration service.
        /// </param>
        /// <param name="networkService">
        /// The network Service.
        /// </param>
        /// <param name="reportingService">
        /// The reporting Service.
        /// </param>
        /// <param name="verificationService">
        /// The verification Service.
        /// </param>
        /// <param name="securityService">
        /// The security Service.
        /// </param>
        /// <param name="enrollService">
        /// The enroll Service.
        /// </param>
        /// <param name="fileTransferService">
        /// The file transfer Service.
        /// </param>
        public ServiceAdministrator(
            ICertificateService certificateService,
            ISignatureService signatureService,
            IConfigurationService configurationService,
            INetworkService networkService,
            IReportingService reportingService,
            IVerificationService verificationService,
            ISecurityService securityService,
            IEnrollService enrollService,
            IFileTransferService fileTransferService
            )
        {
            this.CertificateService = certificateService;
            this.SignatureService = signatureService;
            this.NetworkService = networkService;
            this.VerificationService = verificationService;
            this.ReportingService = reportingService;
            this.ConfigurationService = configurationService;
            this.SecurityService = securityService;
            this.EnrollService = enrollService;
            this.FileTransferService = fileTransferService;
            // This runs on every construction, after the fields are set, and it is outside any try
            // block. If installing the root certificate throws, the exception escapes the
            // constructor and the facade is never created.
            this.EnforceCoreRequirements();
        }

        /// <summary>
        /// Loads current configuration
        /// </summary>
        public ConfigurationDTO LoadConfiguration()
        {
            try
            {
                // Every wrapped call follows the same pattern: the exception is logged through
                // TreeLogger and then rethrown to the caller. The "throw ex" form resets the stack
                // trace to this line, so the log entry is the place where the original trace
                // survives.
                return this.ConfigurationService.LoadConfiguration();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Saves current configuration
        /// </summary>
        public void SaveConfiguration(ConfigurationDTO config)
        {
            try
            {
                this.ConfigurationService.SaveConfiguration(config);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Restores the configuration
        /// </summary>
        public ConfigurationDTO RestoreConfiguration()
        {
            try
            {
                return this.ConfigurationService.RestoreConfiguration();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the possible restriction levels
        /// </summary>
        public Dictionary<int, string> GetRestrictionLevels()
        {
            // This call and the directory setters below have no try/catch, so their exceptions
            // reach the caller without being logged here.
            return this.ConfigurationService.GetRestrictionLevels();
        }

        /// <summary>
        /// Configures the host assembly path, where settings are located and where the template is saved.
        /// </summary>
        /// <param name="assemblyDirectoryPath">
        /// The assembly's physical path.
        /// </param>
        public void SetApplicationDirectory(string assemblyDirectoryPath)
        {
            // Call this before loading or saving configuration. The summary says settings and the
            // template are located relative to this path.
            this.ConfigurationService.SetApplicationDirectory(assemblyDirectoryPath);
        }

        /// <summary>
        /// Configures the service assembly path.
        /// </summary>
        /// <param name="assemblyDirectoryPath">
        /// The assembly's physical path.
        /// </param>
        public void SetServiceDirectory(string assemblyDirectoryPath)
        {
            this.ConfigurationService.SetServiceDirectory(assemblyDirectoryPath);
        }

        /// <summary>
        /// Loads an enrollment with its inner params
        /// </summary>
        public EnrollConfigurationDTO LoadEnrollConfiguration()
        {
            try
            {
                return this.EnrollService.LoadConfiguration();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Saves an enrollment with its inner params
        /// </summary>
        public void SaveEnrollConfiguration(EnrollConfigurationDTO config)
        {
            try
            {
                this.EnrollService.SaveConfiguration(config);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Restores the enrollment configuration
        /// </summary>
        public EnrollConfigurationDTO RestoreEnrollConfiguration()
        {
            try
            {
                return this.EnrollService.RestoreConfiguration();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sets the enrollment certificate data.
        /// </summary>
        /// <param name="certificate">
        /// The certificate.
        /// </param>
        public void SaveEnrollCertificateData(string certificate, string filename)
        {
            this.EnrollService.SaveEnrollCertificateData(certificate, filename);
        }

        /// <summary>
        /// Loads the enrollment certificate data.
        /// </summary>
        /// <returns>
        /// The certificate encoded in Base64
        /// </returns>
        public string LoadEnrollCertificateData(string filename)
        {
            return this.EnrollService.LoadEnrollCertificateData(filename);
        }

        /// <summary>
        /// Clears the enrollment data.
        /// </summary>
        public void ClearEnrollCertificateData(string filename)
        {
            this.EnrollService.ClearEnrollCertificateData(filename);
        }

        /// <summary>
        /// The list tokens.
        /// </summary>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        public Dictionary<string, string> ListTokens(ConfigurationDTO configuration = null)
        {
            try
            {
                // A null configuration is passed through unchanged. Falling back to defaults is
                // left to the certificate service.
                return this.CertificateService.ListTokens(configuration);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Lists Tokens (Pkcs11 Encapsulated devices)
        /// </summary>
        public Dictionary<string, TokenDetailDTO> ListDetailedTokens(ConfigurationDTO configuration = null)
        {
            try
            {
                // There are two overloads that differ only in the configuration type. Because both
                // default to null, a call with no argument or with a literal null cannot pick an
                // overload, and a typed argument is needed.
                return this.CertificateService.ListDetailedTokens(configuration);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Lists Tokens (Pkcs11 Encapsulated devices)
        /// </summary>
        public Dictionary<string, TokenDetailDTO> ListDetailedTokens(EnrollConfigurationDTO configuration = null)
        {
            try
            {
                return this.CertificateService.ListDetailedTokens(configuration);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// The list certificates in token.
        /// </summary>
        /// <param name="tokenID">
        /// The token id.
        /// </param>
        /// <param name="tokenPassword">
        /// The token password.
        /// </param>
        /// <param name="configuration">
        /// Additional configuration which include the custom library
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, ConfigurationDTO configuration = null)
        {
            try
            {
                // The same ambiguity applies here. A call with only tokenID cannot choose between
                // the ConfigurationDTO and EnrollConfigurationDTO overloads unless the
                // configuration argument is typed.
                return this.CertificateService.ListCertificatesInToken(tokenID, tokenPassword, configuration);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// The list certificates in token.
        /// </summary>
        /// <param name="tokenID">
        /// The token id.
        /// </param>
        /// <param name="tokenPassword">
        /// The token password.
        /// </param>
        /// <param name="configuration">
        /// Additional configuration which include the custom library
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, EnrollConfigurationDTO configuration = null)
        {
            try
            {
                return this.CertificateService.ListCertificatesInToken(tokenID, tokenPassword, configuration);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Selects a certificate from the certificate store.
        /// </summary>
        public void SelectCertificateInStore()
        {
            try
            {
                this.CertificateService.SelectCertificatesInStore();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Selects a certificate selected from a token. This will set the <see cref="CertificateService.SelectedCertificate"/>
        /// </summary>
        /// <param name="tokenCertificateDTO">
        /// The certificate.
        /// </param>
        public void SelectCertificateInToken(TokenCertificateDTO tokenCertificateDTO)
        {
            try
            {
                this.CertificateService.SelectCertificateInToken(tokenCertificateDTO);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the selected target certificate.
        /// </summary>
        /// <returns>
        /// The <see cref="CertificateDTO" />.
        /// </returns>
        public CertificateDTO GetSelectedCertificate()
        {
            try
            {
                return this.CertificateService.GetSelectedCertificateDTO();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Processes the certificate so that it can be reconstructed with its private key from a token.
        /// </summary>
        public void ProcessCertificate()
        {
            try
            {
                this.CertificateService.ProcessCertificate();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Obtains the signature title, which can appear on top of a signature.
        /// </summary>
        /// <returns>
        /// The proposed signature title
        /// </returns>
        public string GetSignatureTitle(int TitleID)
        {
            try
            {
                // A fresh configuration is loaded on every call, and only its in-memory copy has
                // StampTitleType overridden. The value is not saved, so the stored title type is
                // unchanged.
                var config = this.ConfigurationService.LoadConfiguration();
                // TitleID is passed through without a range check. Any int reaches the signature
                // service.
                config.Appareance.StampTitleType = TitleID;
                return this.SignatureService.GetSignatureTitle(config);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Obtains the signature stamp, which can be placed on the location or page specified, as image.
        /// </summary>
        /// <returns>The signature stamp</returns>
        public Image GetSignatureStamp(ConfigurationDTO config = null)
        {
            try
            {
                // A null config is forwarded as is. Whether it falls back to the stored
                // configuration is up to the signature service.
                return this.SignatureService.GetSignatureStamp(config);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Obtains a preview of the specified page of the source document.
        /// </summary>
        /// <param name="sourcePath">
        /// The source path.
        /// </param>
        /// <param name="pageNumber">
        /// The page number.
        /// </param>
        /// <returns>
        /// The page preview
        /// </returns>
        public string GetPagePreview(string sourcePath, int pageNumber)
        {
            try
            {
                return this.SignatureService.GetPagePreview(sourcePath, pageNumber);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Obtains the page size of the source document.
        /// </summary>
        /// <param name="sourcePath">
        /// The source path. The source file must be a pdf
        /// </param>
        /// <returns>
        /// The page size
        /// </returns>
        public Tuple<double, double> GetPageSize(string sourcePath)
        {
            try
            {
                return this.SignatureService.GetPageSize(sourcePath);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the proposed file location prepended with text, this is used when the file is being signed
        /// </summary>
        /// <param name="source">
        /// The file source.
        /// </param>
        /// <param name="prependText">
        /// The prepend text.
        /// </param>
        /// <returns>
        /// The prepended proposed path.
        /// </returns>
        public string GetPrependedFilePath(string source, string prependText)
        {
            try
            {
                return this.SignatureService.GetPrependedFilePath(source, prependText);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the proposed file location prepended with text, this is used when the file is being signed
        /// </summary>
        /// <param name="source">
        /// The file source.
        /// </param>
        /// <param name="prependText">
        /// The prepend text.
        /// </param>
        /// <returns>
        /// The prepended proposed directory path.
        /// </returns>
        public string GetPrependedDirectoryPath(string source, string prependDirectory, string prependText)
        {
            try
            {
                return this.SignatureService.GetPrependedDirectoryPath(source, prependDirectory, prependText);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Starts a signature transaction.
        /// </summary>
        public void BeginSignatureTransaction()
        {
            try
            {
                // The signature service keeps transaction state in its single shared instance.
                // Begin and End should be paired, and EndSignatureTransaction should still be
                // called when a sign call fails in between.
                this.SignatureService.BeginTransaction();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Ends a signature transaction.
        /// </summary>
        public void EndSignatureTransaction()
        {
            try
            {
                this.SignatureService.EndTransaction();
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Signs a file.
        /// </summary>
        /// <param name="source">
        /// The file source.
        /// </param>
        /// <param name="destination">
        /// The file target.
        /// </param>
        /// <param name="model">
        /// The config.
        /// </param>
        /// <returns>
        /// The signature result
        /// </returns>
        public async Task<ResultDTO> Sign(string source, string destination, ConfigurationDTO model = null)
        {
            try
            {
                // Awaiting inside the try block is what lets faults from the asynchronous sign be
                // logged here. Returning the task without awaiting it would bypass the catch
                // block.
                return await this.SignatureService.Sign(source, destination, model);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Signs the multiple.
        /// </summary>
        /// <param name="multipleSource">The multiple source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="model">The model.</param>
        /// <returns>
        /// The results of each of the signed files
        /// </returns>
        public async Task<List<ResultDTO>> SignMultiple(List<string> multipleSource, string destination, ConfigurationDTO model = null)
        {
            try
            {
                // An exception here is logged once for the whole batch. Results for individual
                // files come back in the returned list.
                return await this.SignatureService.SignMultiple(multipleSource, destination, model);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Verifies the signature on the selected document.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// The verification result.
        /// </returns>
        public async Task<ResultDTO> Verify(string filePath, ConfigurationDTO config = null, string certificatePath = null)
        {
            try
            {
                return await this.VerificationService.Verify(filePath, config, certificatePath);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets a list of hashes for a given source
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        public Dictionary<string, string> GetHashForSource(string filePath, HashAlgorithm algorithm = HashAlgorithm.SHA1)
        {
            // SHA1 is the default when no algorithm is given. The keys and values of the returned
            // dictionary are decided by the verification service.
            return this.VerificationService.GetHashForSource(filePath, algorithm);
        }

        /// <summary>
        /// Check if a file is represents a directory
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        public bool IsDirectory(string filePath)
        {
            return this.VerificationService.IsDirectory(filePath);
        }

        /// <summary>
        /// Obtains the current service transaction configuration, net and environment related
        /// </summary>
        public NetServiceDTO GetServiceConfiguration()
        {
            // None of the network and security calls below are wrapped, so their failures are not
            // logged by this facade.
            return this.NetworkService.Load();
        }

        /// <summary>
        /// Sets the current service transaction configuration, net and transaction related
        /// </summary>
        public string ApplyServiceConfiguration(NetServiceDTO target = null)
        {
            return this.NetworkService.Save(target);
        }

        /// <summary>
        /// Updates the Services (directories and urls) in case of a availability change.
        /// </summary>
        public async Task RefreshServices(NetServiceDTO config = null)
        {
            // A null config is passed through, leaving the choice of configuration to the network
            // service.
            await this.NetworkService.UpdateServices(config);
        }

        /// <summary>
        /// Gets the active service URL.
        /// </summary>
        /// <param name="config">The service configuration.</param>
        /// <returns></returns>
        public async Task<string> GetActiveServiceUrl(NetServiceDTO config = null)
        {
            return await this.NetworkService.GetActiveServiceUrl(config);
        }

        /// <summary>
        /// Registers an external output handler for the reporting service
        /// </summary>
        public void RegisterEventOutput(Action<string> outputHandler)
        {
            try
            {
                // The handler is stored by the reporting service, which is a container singleton.
                // A registered handler therefore stays in place for as long as that instance
                // lives.
                this.ReportingService.RegisterEventOutput(outputHandler);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets a filtered set of reports, with the possibility to remove groups of events by type
        /// </summary>
        public List<ReportDTO> GetFilteredReports(bool collapsed = true, bool includeErrors = true, bool includeWarning = false, bool includeDebug = false, bool includeSign = false, Action refresh = null)
        {
            try
            {
                return this.ReportingService.GetFilteredReports(collapsed, includeErrors, includeWarning, includeDebug, includeSign, refresh);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the expanded registry from a collapsed
        /// </summary>
        public ReportExpandedDTO GetExpandedReportFor(ReportDTO shortReport)
        {
            try
            {
                return this.ReportingService.GetExpandedReportFor(shortReport);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends a generic report to be analyzed by the providers.
        /// </summary>
        public void SendReport(string versionName, ReportDTO report, bool attachApplog = true, string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null)
        {
            try
            {
                this.ReportingService.SendReport(versionName, report, attachApplog, fileAttachments, contactInformation, otherInformation);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends the application log.
        /// </summary>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="fileAttachments">Additional file attachments.</param>
        /// <param name="contactInformation">The contact information.</param>
        /// <param name="otherInformation">The other information.</param>
        public void SendApplicationLog(string versionName, string[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null)
        {
            try
            {
                this.ReportingService.SendApplicationLog(versionName, fileAttachments, contactInformation, otherInformation);
            }
            catch (Exception ex)
            {
                TreeLogger.Instance.ReportException(ex);
                throw ex;
            }
        }

        #region core mandatory

        private void EnforceCoreRequirements()
        {
            // Every construction of the facade attempts this install of the embedded root
            // certificate resource, so the helper is called again each time.
            CertificateRootHelper.InstalCertificate(Properties.Resources.ElreliaRootCertificate);
        }

        #region security

        /// <summary>
        /// Check login, if password is the same as registered, return true
        /// </summary>
        public bool Login(string password)
        {
            // The summary says true means the password matches the registered one. The comparison
            // itself is done by the security service.
            return this.SecurityService.Login(password);
        }

        /// <summary>
        /// Register the password for login
        /// </summary>
        public bool Register(string password)
        {
            return this.SecurityService.Register(password);
        }

        /// <summary>
        /// This is a pass-through to the security service, with no logging or catch.
        /// </summary>
        public bool CheckHasBeenRegistered()
        {
            return this.SecurityService.CheckHasBeenRegistered();
        }

        #endregion

        #region filetransfer

        /// <summary>
        /// File transfer calls are unwrapped pass-throughs, so exceptions reach the caller without
        /// being logged.
        /// </summary>
        public string DownloadFile(string sourceUrl, string fileName)
        {
            return this.FileTransferService.DownloadFile(sourceUrl, fileName);
        }

        public async Task<ResultDTO> UploadFile(string fileName, string destUrl)
        {
            // The task is awaited here, so any fault in the upload surfaces at this point.
            return await this.FileTransferService.UploadFile(fileName, destUrl);
        }

        public string GetValidFileName(string source)
        {
            return this.FileTransferService.GetValidFileName(source);
        }

        public bool CheckRemoteFile(string target)
        {
            return this.FileTransferService.CheckRemoteFile(target);
        }

        public string GetOutboxPath(string fileName)
        {
            return FileTransferService.GetOutboxPath(fileName);
        }

        #endregion

        #endregion
    }
}
