using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Elrelia.Signer.API
{
    /// <summary>
    /// Single entry point for the UI: it aggregates configuration, enrollment, certificate,
    /// signing, verification, reporting, network, security, file transfer and hashing operations.
    /// </summary>
    public interface IServiceAdministrator
    {
        /// <summary>
        /// Loads the persistance file or the file from the first execution pass. 
        /// </summary>
        /// <returns></returns>
        ConfigurationDTO LoadConfiguration();

        /// <summary>
        /// Persists configuration selected by the user.
        /// </summary>
        /// <param name="config"></param>
        void SaveConfiguration(ConfigurationDTO config);

        /// <summary>
        /// Restores the persistance file to the same state it was on first execution pass. 
        /// </summary>
        /// <returns></returns>
        ConfigurationDTO RestoreConfiguration();

        /// <summary>
        /// Available codes of security warnings that may be rendered by the signer w/ restrictions.
        /// </summary>
        /// <returns></returns>
        Dictionary<int, string> GetRestrictionLevels();

        /// <summary>
        /// Load the enroll configuration to get the ports that sign server will use and to know if it's using https
        /// </summary>
        /// <returns></returns>
        EnrollConfigurationDTO LoadEnrollConfiguration();

        /// <summary>
        /// Persists configuration selected by the user.
        /// </summary>
        /// <param name="config"></param>
        void SaveEnrollConfiguration(EnrollConfigurationDTO config);

        /// <summary>
        /// Restores the persistance file to the same state it was on first execution pass. 
        /// </summary>
        /// <returns></returns>
        EnrollConfigurationDTO RestoreEnrollConfiguration();

        /// <summary>
        /// Persisting fields for the enroll certificate, this way the user can just start the application and continue enroll without re-entering certificate fields
        /// </summary>
        /// <param name="certificate"></param>
        void SaveEnrollCertificateData(String certificate, String filename);

        /// <summary>
        /// Loads in the  persisting fields for the enroll certificate
        /// </summary>
        /// <returns></returns>
        String LoadEnrollCertificateData(String filename);

        /// <summary>
        /// Deletes enroll certificate presistent data
        /// </summary>
        void ClearEnrollCertificateData(String filename);

        /// <summary>
        /// List the ids and names of all the tokens that are connected to the computer and usable under this configuration.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        Dictionary<String, String> ListTokens(ConfigurationDTO config = null);

        /// <summary>
        /// List the ids and names of all the tokens that are connected to the computer and usable under this configuration.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        Dictionary<String, TokenDetailDTO> ListDetailedTokens(ConfigurationDTO config = null);

        /// <summary>
        /// With both overloads, a bare null argument is ambiguous; cast it to the configuration
        /// type you intend.
        /// </summary>
        Dictionary<String, TokenDetailDTO> ListDetailedTokens(EnrollConfigurationDTO config = null);

        /// <summary>
        /// Get all certificates contained in a token given it's ID.
        /// </summary>
        /// <param name="tokenID"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, ConfigurationDTO config = null);

        /// <summary>
        /// Calling this with no configuration needs an explicit cast to pick this overload over the
        /// ConfigurationDTO one.
        /// </summary>
        List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, EnrollConfigurationDTO config = null);


        /// <summary>
        /// Shows up the Windows OpenDialog Box to select a certificate in the store.
        /// </summary>
        void SelectCertificateInStore();

        /// <summary>
        /// Selects a certificate from an actual token device object. (been deprecated)
        /// </summary>
        /// <param name="tokenCertificateDTO"></param>
        void SelectCertificateInToken(TokenCertificateDTO tokenCertificateDTO);

        /// <summary>
        /// Returns the CAPI certificate or Pkc11 certificate selected by the user. 
        /// </summary>
        /// <returns></returns>
        CertificateDTO GetSelectedCertificate();

        /// <summary>
        /// 'Clicks' the certificate selection button and stores the selection in memory and on disk. The certificate is reopened in one event on application load.
        /// </summary>
        void ProcessCertificate();

        /// <summary>
        /// Returns the intitially configured the certificate DN in keyvalue pairs. 
        /// </summary>
        /// <returns></returns>
        String GetSignatureTitle(int TitleID);

        /// <summary>
        /// Returns a graphical representation of the signature text and image; 
        /// </summary>
        /// <returns></returns>
        Image GetSignatureStamp(ConfigurationDTO config = null);


        /// <summary>
        /// Given an url an image is downloaded and temporarly stored in AppData for as long as the sign process is touching the file. Done to prevent image data being stored in memory for so long. 
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        String GetPagePreview(string sourcePath, int pageNumber);

        /// <summary>
        /// Return Width, Height To know the size of the signature box preview when the page is landscape. 
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <returns></returns>
        Tuple<double, double> GetPageSize(string sourcePath);

        /// <summary>
        /// Gets a temporal path for temporal file output protection. The last file is retained for cleanup while processing multiple output. 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="prependText"></param>
        /// <returns></returns>
        String GetPrependedFilePath(string source, string prependText);

        /// <summary>
        /// Like GetPrependedFilePath, but also places the file under the given directory.
        /// </summary>
        String GetPrependedDirectoryPath(String source, String prependDirectory, string prependText);

        /// <summary>
        /// Begin and End are expected to bracket signing calls; the signing service currently does
        /// nothing in either.
        /// </summary>
        void BeginSignatureTransaction();

        void EndSignatureTransaction();

        /// <summary>
        /// Signs a file in a given destination under the rules allowed by the configuration. 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task<ResultDTO> Sign(string source, string destination, ConfigurationDTO config = null);

        /// <summary>
        /// Throws when the list is empty or no certificate is selected; failures during signing
        /// come back as result entries instead.
        /// </summary>
        Task<List<ResultDTO>> SignMultiple(List<string> multipleSource, string destination, ConfigurationDTO config = null);

        /// <summary>
        /// Verification does not require a selected certificate.
        /// </summary>
        Task<ResultDTO> Verify(string filePath, ConfigurationDTO config = null, string certificatePath = null);

        void RegisterEventOutput(Action<string> outputHandler);

        List<ReportDTO> GetFilteredReports(bool collapsed = true, bool includeErrors = true, bool includeWarning = false, bool includeDebug = false, bool includeSign = false, Action refresh = null);

        ReportExpandedDTO GetExpandedReportFor(ReportDTO shortReport);

        NetServiceDTO GetServiceConfiguration();

        /// <summary>
        /// A null target presumably applies the persisted service configuration.
        /// </summary>
        String ApplyServiceConfiguration(NetServiceDTO target = null);

        Task RefreshServices(NetServiceDTO config = null);

        Task<String> GetActiveServiceUrl(NetServiceDTO config = null);

        /// <summary>
        /// attachApplog defaults to true, so the application log is sent with every report unless
        /// turned off.
        /// </summary>
        void SendReport(string versionName, ReportDTO report, bool attachApplog = true, String[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);

        void SendApplicationLog(string versionName, String[] fileAttachments = null, Dictionary<string, string> contactInformation = null, Dictionary<string, string> otherInformation = null);

        /// <summary>
        /// Login and Register return false on failure rather than throwing.
        /// </summary>
        bool Login(string password);

        bool Register(string password);

        bool CheckHasBeenRegistered();

        String DownloadFile(string sourceUrl, string fileName);

        Task<ResultDTO> UploadFile(String fileName, String destUrl);

        String GetOutboxPath(string fileName);

        String GetValidFileName(string source);

        bool CheckRemoteFile(string target);

        /// <summary>
        /// Call these before any configuration load that depends on the application or service
        /// folder.
        /// </summary>
        void SetApplicationDirectory(String assemblyDirectoryPath);
        void SetServiceDirectory(String assemblyDirectoryPath);

        /// <summary>
        /// The result is a dictionary rather than a single hash, so a directory yields one entry
        /// per file.
        /// </summary>
        Dictionary<String, String> GetHashForSource(string filePath, HashAlgorithm algorithm = HashAlgorithm.SHA1);
        bool IsDirectory(string filePath);
    }
}
