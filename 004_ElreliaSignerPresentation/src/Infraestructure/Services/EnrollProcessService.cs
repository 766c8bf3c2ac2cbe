/*
 * Runs a certificate enrollment against a PKCS#11 token: it gathers request settings and a slot,
 * generates an RSA key pair and CSR on the token, posts the CSR with credentials to a configured
 * URL, keeps the returned certificate as a backup file, then writes it into the token as a
 * certificate object. The steps pass data only through private fields. FinishAwaitConnectionStep
 * stores subject, credentials, URL and callback, FinishSlotSelectionStep stores session and slot,
 * CreateCSRAsync fills the CSR text, DownloadCertificateAsync or FinishCertificateSelectionStep
 * fills the certificate text, InstallCertificateAsync writes it, and FinishEnrollStep reports.
 * InitiateProcess starts a background thread that holds a TokenApplicationContext until
 * CloseWebservice, which the cancel, exit and finish paths call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Practices.Unity; 
using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Regions;
using System.Net.Http;
using System.Net;
using Elrelia.Signer.Presentation.Model;
using System.IO;
using Newtonsoft.Json;
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Org.BouncyCastle.X509;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.DynamicByteProvider;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Org.BouncyCastle.Asn1.X509;
using log4net.Config;

using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;
using Elrelia.Signer.Presentation.Infraestructure.Services.Interfaces;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    //I was initially planned to implement these methods in each of the steps viewmodels,
    //but decided not to do that because, if implemented here, this methods can be used 
    //again later and leaves that logic out of the UI. But whatever, MVVM fade i guess.
    public class EnrollProcessService : IEnrollProcessService
    {
        /// <summary>
        /// Set true by InitiateProcess and cleared only by ExitProcess; CancelProcess and
        /// FinishEnrollStep leave it true.
        /// </summary>
        public bool Active { get { return _active; } }

        #region Private Fields

        private bool _active;

        /// <summary>
        /// Created by the worker thread inside the lock and exited by CloseWebservice under the
        /// same lock, so the two never touch it at once.
        /// </summary>
        private TokenApplicationContext _context; 

        /// <summary>
        /// Filled by FinishAwaitConnectionStep; the QuickEnrollRequest overload sets only URL and
        /// credentials, so subject and alternate subject keep whatever an earlier call left,
        /// possibly null.
        /// </summary>
        private String _subject;
        private String _alternateSubject;
        private String _username;
        private String _password;
        private String _postUrl;

        /// <summary>
        /// Both CSR fields hold the Base64 form produced in GenerateCSRPairedKeys, as bytes and as
        /// text; the text is what gets posted and what FinishEnrollStep reports.
        /// </summary>
        private byte[] _csr;
        private String _csrString;

        /// <summary>
        /// Stays empty until ImportCertificateInner stores the certificate's common name, so
        /// FinishEnrollStep reports it only after a successful install.
        /// </summary>
        private String _commonLabel;

        /// <summary>
        /// The slot picked in the UI; GenerateCSRPairedKeys may put a different live slot into the
        /// session, so later steps read the session's slot instead of this one.
        /// </summary>
        private Pkcs11Slot _selectedSlot;
        private TokenSessionData _sessionData;

        /// <summary>
        /// Base64 certificate text, filled either by the server response or by loading a backup
        /// file.
        /// </summary>
        private string _certificateFlat;
        /// <summary>
        /// Name of the backup file last saved or loaded; ImportCertificateInner deletes that file
        /// once the certificate is on the token.
        /// </summary>
        private string _certificateName;

        private readonly object _lockObj = new object();
        // Set under _lockObj by CloseWebservice and cleared when a new worker thread is started.
        private bool _closeRequested;
        /// <summary>
        /// Invoked without a null check by ExitProcess and FinishEnrollStep, so
        /// FinishAwaitConnectionStep must run before either of them.
        /// </summary>
        private Action<ResultDTO, EnrollModel> _resultCallback;

        private EnrollModel _enrollResultModel;
        /// <summary>
        /// Changed only by InitiateProcess (success) and CancelProcess (failure), so
        /// FinishEnrollStep reports the success value unless a cancel came first.
        /// </summary>
        private ResultDTO _enrollResult;

        /// <summary>
        /// Only stored and returned here; the step number means whatever the UI that sets it gives
        /// it.
        /// </summary>
        private int _currentStep;

        private CertificateDTO certificate;

        /// <summary>
        /// Kept so StartWebservice can tell whether a worker thread is still running.
        /// </summary>
        private Thread _serviceThread;

        private IStoreCertificateExplorerService _certificateStoreExplorerService;
        private ITokenExplorerService _tokenExplorerService;
        private IServiceAdministrator _serviceAdministrator;
        private IFileExplorerService _fileExplorerService;
        #endregion

        /// <summary>
        /// Built by plain string concatenation, so it names a subfolder only when AppFolderPath
        /// ends with a path separator.
        /// </summary>
        private string CertificatesFolder { get; } = Elrelia.Signer.API.Utils.Constants.AppFolderPath + @"Certificates";
        #region Public Methods

        /// <summary>
        /// Only stores the services; no token or network work happens until the step methods are
        /// called.
        /// </summary>
        public EnrollProcessService(IStoreCertificateExplorerService certificateExplorerService, ITokenExplorerService tokenExplorerService, IServiceAdministrator serviceAdministrator, IFileExplorerService fileExplorerService)
        {
            _certificateStoreExplorerService = certificateExplorerService;
            _tokenExplorerService = tokenExplorerService;
            _serviceAdministrator = serviceAdministrator;
            _fileExplorerService = fileExplorerService;
        }

        public void InitiateProcess()
        {
            // Each new run starts again at step 1 and marks the service active.
            this._currentStep = 1;
            this._active = true;

            //Clear previous result
            _enrollResult = new ResultDTO 
            { 
                SuccessState = (int)ResultDTO.ResultStates.Success, 
                Message = "OK",
            };
            // Cleared so an exit before FinishEnrollStep reports no model.
            _enrollResultModel = null;

            // Starts the background thread that builds the token context; CloseWebservice later
            // exits that context and ends the thread.
            StartWebservice();
        }

        /// <summary>
        /// Overwrites the result with a failure carrying the reason, notifies the callback only if
        /// one was registered, then stops the worker thread; unlike ExitProcess it is safe before
        /// FinishAwaitConnectionStep.
        /// </summary>
        public void CancelProcess(String reason)
        {
            _enrollResult = new ResultDTO
            {
                SuccessState = (int)ResultDTO.ResultStates.Failure,
                Message = reason,
            };
            _enrollResultModel = null;

            if (_resultCallback != null)
            {
                _resultCallback(_enrollResult, _enrollResultModel);
            }

            CloseWebservice();
        }

        /// <summary>
        /// Reports whatever result and model the run has reached, then closes the worker thread; it
        /// throws if no callback was registered.
        /// </summary>
        public void ExitProcess() 
        {
            _active = false;

            _resultCallback(_enrollResult, _enrollResultModel);
            CloseWebservice();
        }

        public int GetCurrentStep()
        {
            return _currentStep;
        }

        public void SetCurrentStep(int step)
        {
            this._currentStep = step;
        }

        /// <summary>
        /// Passes straight through to the token explorer so the UI can list tokens without touching
        /// PKCS#11 here.
        /// </summary>
        public async Task<Dictionary<String, TokenDetailDTO>> GetDetailedTokenListAsync()
        {
            return await _tokenExplorerService.ListDetailedTokensAsync();
        }

        public async Task<List<TokenCertificateDTO>> GetTokenCentificateListAsync(String tokenId, String password)
        {
            return await _tokenExplorerService.ListCertificatesInTokenAsync(tokenId, password);
        }

        /// <summary>
        /// Full enrollment: stores the subject texts later parsed into the CSR along with
        /// credentials, the post URL and the callback.
        /// </summary>
        public void FinishAwaitConnectionStep(EnrollRequest requestParams, Action<ResultDTO, EnrollModel> callback)
        {
            this._subject = requestParams.subject;
            this._alternateSubject = requestParams.alternateSubject;
            this._username = requestParams.userName;
            this._password = requestParams.password;
            this._postUrl = requestParams.postUrl;
            _resultCallback = callback;
        }

        /// <summary>
        /// Quick enrollment: only URL and credentials change, so a CSR made after this uses any
        /// earlier subject, and with none GenerateCSRPairedKeys returns "Subject Info is empty.".
        /// </summary>
        public void FinishAwaitConnectionStep(QuickEnrollRequest requestParams, Action<ResultDTO, EnrollModel> callback)
        {
            this._postUrl = requestParams.posturl;
            this._username = requestParams.userName;
            this._password = requestParams.password;
            _resultCallback = callback;
        }

        public void FinishSlotSelectionStep(TokenSessionData tokenSession, Pkcs11Slot selectedSlot)
        {
            this._sessionData = tokenSession;
            this._selectedSlot = selectedSlot;

            // The slot is copied into the session because GenerateCSRPairedKeys and
            // ImportCertificate read it from SlotObject, not from _selectedSlot.
            this._sessionData.SlotObject = this._selectedSlot;
        }

        public void FinishEnrollStep()
        {
            // The model combines the user name, the label set by a successful install and the
            // posted CSR text; fields from skipped steps are null.
            this._enrollResultModel = new EnrollModel
            {
                UserName = this._username,
                CommonLabel = this._commonLabel,
                Csr = this._csrString,
            };
            // The callback runs before the worker thread is closed, so the receiver sees the
            // result while the token context still exists.
            _resultCallback(_enrollResult, _enrollResultModel);
            CloseWebservice();
        }

        public void FinishCertificateSelectionStep(string certificateName)
        {
            // Loading also records the file name, so a following install deletes this backup
            // instead of a newly downloaded one.
            this._certificateFlat = LoadCertificate(certificateName);
        }

        public async Task<ResultDTO> CreateCSRAsync(Action<String> outputHandler)
        {
            // Registered before the try, so a failure here escapes the method instead of becoming
            // a failure result.
            _serviceAdministrator.RegisterEventOutput(outputHandler);

            try
            {
                outputHandler("Generating CSR Paried Keys...");
                // GenerateCSRPairedKeys turns most errors into a failure result itself; the catch
                // below sees only errors thrown before its try block, such as a null session, and
                // errors from the output handler.
                ResultDTO csrResult = await GenerateCSRPairedKeysAsync(_subject, _alternateSubject, _username, _password);
                outputHandler("CSR Paried Keys generated successfully.");

                return csrResult;
            }
            catch (Exception e)
            {
                return new ResultDTO()
                {
                    SuccessState = (int)ResultDTO.ResultStates.Failure,
                    Message = e.Message,
                    HandledException = e,
                };
            }
        }
            

        public async Task<ResultDTO> DownloadCertificateAsync(Action<String> outputHandler)
        {
            _serviceAdministrator.RegisterEventOutput(outputHandler);

            try
            {
                outputHandler("Downloading certificate...");
                HttpClient client;
                // Configuration is read on each call, so proxy changes apply to the next download
                // without a restart.
                EnrollConfigurationDTO enrollConfig = _serviceAdministrator.LoadEnrollConfiguration();
                if (!enrollConfig.Proxy.UsesProxy)
                {
                    client = new HttpClient();
                }
                else
                {
                    // Local addresses are sent through the proxy too; with default credentials
                    // off, the configured user name and password are attached instead.
                    var proxy = new WebProxy
                    {
                        Address = new Uri(enrollConfig.Proxy.ProxyURL),
                        BypassProxyOnLocal = false,
                        UseDefaultCredentials = enrollConfig.Proxy.UsesDefaultCredentials,
                    };


                    if (!enrollConfig.Proxy.UsesDefaultCredentials)
                    {
                        proxy.Credentials = new NetworkCredential(
                        enrollConfig.Proxy.ConnectionUsername,
                        enrollConfig.Proxy.ConnectionPassword);
                    }

                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = proxy,
                    };

                    // *** Create the HttpClient
                    client = new HttpClient(handler: httpClientHandler, disposeHandler: true);
                }

                // The body is JSON with username, password and the Base64 CSR text, so
                // CreateCSRAsync must have filled _csrString first or csr is sent as null.
                var response = await client.PostAsJsonAsync(_postUrl, new SlotCSRRequestModel()
                {
                    username = _username,
                    password = _password,
                    csr = _csrString
                });

                // Any non-2xx status becomes a failure whose code is the HTTP status number, for
                // example 401 with its reason phrase as the message.
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();

                    // The body must be a JSON object with a certificate field; a literal null body
                    // gives a null model and the next line throws into the catch below.
                    CertificateResponseModel responseModel = JsonConvert.DeserializeObject<CertificateResponseModel>(responseString);

                    this._certificateFlat = responseModel.certificate;

                    // Slashes in the short date are replaced with dashes because '/' would be read
                    // as a path separator in the backup file name; the time of day keeps a second
                    // download on the same day from overwriting a backup not yet installed.
                    SaveCertificate("User_" + _username + "_Date_" + DateTime.Now.ToShortDateString().Replace('/', '-') + "_" + DateTime.Now.ToString("HHmmssfff"), _certificateFlat);

                    // Reached only after the backup is written, so a later install can still run
                    // from the saved file if this session ends.
                    outputHandler("Certificate downloaded successfully.");
                    return new ResultDTO()
                    {
                        SuccessState = (int)ResultDTO.ResultStates.Success,
                    };
                }
                else
                {
                    return new ResultDTO((Int32)response.StatusCode)
                    {
                        SuccessState = (int)ResultDTO.ResultStates.Failure,
                        Message = response.ReasonPhrase,
                        HandledException = null,
                    };
                }
            }
            catch (Exception e)
            {
                // Connection, proxy URL and JSON errors all end here with the exception kept for
                // the caller.
                return new ResultDTO((int)ResultDTO.ResultCodes.UnhandledErrorCode)
                {
                    SuccessState = (int)ResultDTO.ResultStates.Failure,
                    Message = "Unexpected error: " + e.Message,
                    HandledException = e,
                };
            }
        }

        /// <summary>
        /// ImportCertificate decodes the certificate before its own try block, so a null or
        /// malformed _certificateFlat faults the returned task instead of returning a failure
        /// result.
        /// </summary>
        public async Task<ResultDTO> InstallCertificateAsync(Action<String> outputHandler)
        {
            _serviceAdministrator.RegisterEventOutput(outputHandler);

            return await ImportCertificateAsync();
        }

        /// <summary>
        /// Records the name first so ImportCertificateInner can discard this exact file after
        /// installing.
        /// </summary>
        private void SaveCertificate(String filename, String certificate)
        {
            _certificateName = filename;

            // Only the relative Certificates path is passed on; where it lands on disk is up to
            // the service administrator.
            String backUpFilepath = Path.Combine(@"Certificates", filename);
            _serviceAdministrator.SaveEnrollCertificateData(certificate, backUpFilepath);
        }

        /// <summary>
        /// Mirror of SaveCertificate: same relative path, and the name is remembered for the later
        /// discard.
        /// </summary>
        private String LoadCertificate(String filename)
        {
            this._certificateName = filename;

            var backUpFilepath = Path.Combine(@"Certificates", filename);
            return _serviceAdministrator.LoadEnrollCertificateData(backUpFilepath);
        }

        /// <summary>
        /// Called only after the certificate is on the token, so a failed install leaves the backup
        /// in place for a retry.
        /// </summary>
        private void DiscardCertificate(String filename)
        {
            String backUpFilepath = Path.Combine(@"Certificates", filename);
            _serviceAdministrator.ClearEnrollCertificateData(backUpFilepath);
        }

        /// <summary>
        /// Returns bare file names, which FinishCertificateSelectionStep accepts directly; a
        /// missing folder or any listing error gives an empty list.
        /// </summary>
        public List<String> GetLocalCertificates()
        {
            if (!Directory.Exists(CertificatesFolder))
            {
                return new List<String>();
            }

            try
            {
                return Directory.GetFiles(this.CertificatesFolder).Select(x => Path.GetFileName(x)).ToList();
            }
            catch
            {
                return new List<String>();
            }
        }


        /// <summary>
        /// JSON shape of the enrollment reply: one field holding the Base64 certificate.
        /// </summary>
        public class CertificateResponseModel
        {
            public String certificate;
        }

        public void StartWebservice()
        {
            // log4net is configured from the application config on every call, even when the
            // thread is already running.
            XmlConfigurator.Configure();

            // At most one worker thread: a second call while it is alive does nothing.
            if (_serviceThread != null && _serviceThread.IsAlive)
            {
                return;
            }
            // Cleared before the new thread exists; a flag left set by an earlier close would
            // otherwise make the new worker skip creating the context and end at once.
            _closeRequested = false;
            _serviceThread = new Thread(() => EnrollWebservice());
            // Background so a worker still waiting does not keep the process alive at shutdown.
            _serviceThread.IsBackground = true;
            _serviceThread.Start();
        }

        /// <summary>
        /// Under the lock, marks the close, exits the context if the worker thread has made one,
        /// then pulses so the waiting worker thread wakes and ends. A close that comes before the
        /// worker thread takes the lock stops it from making the context at all.
        /// </summary>
        public void CloseWebservice()
        {
            lock(_lockObj)
            {
                _closeRequested = true;
                // The null-conditional call covers a close that arrives before the worker thread
                // has made the context.
                this._context?.Exit(null, null);
                Monitor.Pulse(_lockObj);
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Holds the lock while creating the context, then Monitor.Wait releases it and blocks
        /// until CloseWebservice has marked the close; the flag is checked before each wait, so a
        /// close that came first is not missed.
        /// </summary>
        private void EnrollWebservice()
        {
            lock (_lockObj)
            {
                if (!_closeRequested)
                {
                    //Load token config from config class
                    EnrollConfigurationDTO enrollConfig = _serviceAdministrator.LoadEnrollConfiguration();

                    // Assigned inside the lock, so CloseWebservice either runs first and prevents
                    // creation or runs after and sees the finished context.
                    _context = new TokenApplicationContext(enrollConfig);
                }

                //Wait for user action to close webservice.
                while (!_closeRequested)
                {
                    // The loop rechecks the flag after each wake, so only a real close request
                    // ends the thread.
                    Monitor.Wait(_lockObj);
                }
            }
        }

        public async Task<ResultDTO> GenerateCSRPairedKeysAsync(String subjectText, String subjectAltNameText, String username, String password)
        {
            // Runs on the thread pool so blocking PKCS#11 calls do not hold up the caller.
            return await Task.Run(() =>
            {
                return GenerateCSRPairedKeys(subjectText, subjectAltNameText, username, password);
            });
        }

        public ResultDTO GenerateCSRPairedKeys(String subjectText, String subjectAltNameText, String username, String password)
        {
            //Object inside the session, to performe a slot function.
            Pkcs11Library library = (Pkcs11Library)_sessionData.LibraryObject;
            // Both objects come from the session set in FinishSlotSelectionStep; a null session
            // throws here, before the try below.
            Pkcs11Slot slot = (Pkcs11Slot)_sessionData.SlotObject;

            // A disposed slot is swapped for the first library slot with the same description; if
            // none matches, the disposed slot is kept and used below.
            if (slot.isDisposed)
            {
                foreach (var s in library.Slots)
                {
                    if (s.SlotInfo.SlotDescription.Equals(slot.SlotInfo.SlotDescription))
                    {
                        slot = s;
                        break;
                    }
                }
                //During the previous steps, the session object's token had to be reinserted,
                //changing the object reference and invalidating the session object on this step.
            }

            try
            {

                // Refreshes the slot's state before its key types are queried and keys generated.
                slot.Reload();

                //Subject info
                if (string.IsNullOrEmpty(subjectText))
                {
                    // Checked after Reload, so an empty subject still touches the token but
                    // generates nothing.
                    return new ResultDTO((int)ResultDTO.ResultCodes.CoreBaseError)
                    {
                        SuccessState = (int)ResultDTO.ResultStates.Failure,
                        HandledException = null,
                        Message = "Subject Info is empty.",
                    };
                }

                // Subject entries are keyed by BouncyCastle OIDs and take CN, SN, O, T and C from
                // the subject text using those short field names.
                IDictionary subject = new Hashtable();
                subject.Add(X509Name.CN, SubjectParser.ExtractDataField("CN", subjectText)); //Certificate common name OR Certificate common name + SN
                subject.Add(X509Name.SerialNumber, SubjectParser.ExtractDataField("SN", subjectText));
                subject.Add(X509Name.O, SubjectParser.ExtractDataField("O", subjectText));
                subject.Add(X509Name.T, SubjectParser.ExtractDataField("T", subjectText));
                subject.Add(X509Name.C, SubjectParser.ExtractDataField("C", subjectText));

                //Alternate subject info
                IDictionary subjectAlternateName = new Hashtable();

                // An email address wins as an RFC 822 alternate name; a directory name is used
                // only when CN, SN and T are all present, and otherwise the alternate name
                // dictionary stays empty.
                String emailAsSubject = SubjectParser.ExtractDataField("E", subjectAltNameText);
                if (!string.IsNullOrEmpty(emailAsSubject))
                {
                    subjectAlternateName.Add(GeneralName.Rfc822Name, emailAsSubject);
                }
                else
                {
                    String vcdAsSubject_CN = SubjectParser.ExtractDataField("CN", subjectAltNameText);
                    String vcdAsSubject_SN = SubjectParser.ExtractDataField("SN", subjectAltNameText);
                    String vcdAsSubject_Title = SubjectParser.ExtractDataField("T", subjectAltNameText);
                    if (!string.IsNullOrEmpty(vcdAsSubject_CN) && !string.IsNullOrEmpty(vcdAsSubject_SN) && !string.IsNullOrEmpty(vcdAsSubject_Title))
                    {
                        IDictionary dirName = new Hashtable();
                        dirName.Add(X509Name.CN, SubjectParser.ExtractDataField("CN", subjectAltNameText));
                        dirName.Add(X509Name.SerialNumber, SubjectParser.ExtractDataField("SN", subjectAltNameText));
                        dirName.Add(X509Name.T, SubjectParser.ExtractDataField("T", subjectAltNameText));
                        StringBuilder dirNameString = new StringBuilder();
                        foreach (DictionaryEntry fields in dirName)
                        {
                            dirNameString.AppendFormat("{0}={1},", ((DerObjectIdentifier)fields.Key).ToString(), fields.Value);
                        }

                        /**
                         * PKCS11 dirName formatting does not accept space characters and has weird encoding translations to orientalsh caracters.
                         * These error are catched silently, so no Exception is triggered.
                         * Instead of setting the certificate right, it will only contain a string like this:
                         * 97/100/114/83/101/114/105/97/108/78/117/109/98/101/114/61/73/68/ 
                        **/
                        subjectAlternateName.Add(GeneralName.DirectoryName, dirNameString.ToString().TrimEnd(','));
                    }
                }


                // Each pair holds an attribute from the configured key templates and its class
                // info; every generatable key type adds its own pairs, so one attribute type can
                // appear several times.
                List<Tuple<ObjectAttribute, ClassAttribute>> generatePublicKeyList = new List<Tuple<ObjectAttribute, ClassAttribute>>();
                List<Tuple<ObjectAttribute, ClassAttribute>> generatePrivateKeyList = new List<Tuple<ObjectAttribute, ClassAttribute>>();

                // Try to find mechanisms for all key types supported by the slot
                foreach (CKK ckk in slot.GetGeneratableAsymmetricKeyTypes())
                {
                    //Generate needed default attributes
                    generatePrivateKeyList.AddRange(
                        StringUtils.GetGenerateDefaultAttributes(
                            Pkcs11Admin.Instance.Config.PrivateKeyAttributes,
                            (ulong)ckk));

                    generatePublicKeyList.AddRange(
                        StringUtils.GetGenerateDefaultAttributes(
                            Pkcs11Admin.Instance.Config.PublicKeyAttributes,
                            (ulong)ckk));
                }

                // For CN Ana and user u1 this gives Ana(u1) for the CSR backup name, Ana as the
                // key ID and Ana PrivateKey as the private label.
                String publicKeyString = String.Format("{0}({1})", subject[X509Name.CN].ToString(), username);
                String privateKeyName = String.Format("{0}", subject[X509Name.CN].ToString());

                String privateKeyString = String.Format("{0} PrivateKey", subject[X509Name.CN].ToString());
                // Encoding.Default depends on the system code page, so non-ASCII names give
                // machine-dependent label and ID bytes.
                byte[] privateKeyInfo = Encoding.Default.GetBytes(privateKeyString);

                // Every filter below checks Exists first, so each attribute type enters the
                // template once and the first matching pair wins.
                List<ObjectAttribute> privateKeyTemplate = new List<ObjectAttribute>();

                //Generate private key attributes not defaults.
                foreach (Tuple<ObjectAttribute, ClassAttribute> attributeClassType in generatePrivateKeyList)
                {
                    ObjectAttribute targetAttribute = attributeClassType.Item1;
                    // Attributes set by default keep their configured value, except ID and label,
                    // which are replaced by the names built above.
                    if (attributeClassType.Item2.GenerateSetByDefault)
                    {
                        if (!privateKeyTemplate.Exists(x => x.Type == targetAttribute.Type) && targetAttribute.Type == (Int32)CKA.CKA_ID)
                        {
                            byte[] idAttribute = new DynamicByteProvider(Encoding.Default.GetBytes(privateKeyName)).Bytes.ToArray();
                            ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, idAttribute);
                            privateKeyTemplate.Add(objectAttribute);
                        }

                        // After an ID is added above, this test fails and the else branch skips it
                        // because the type already exists.
                        if (!privateKeyTemplate.Exists(x => x.Type == targetAttribute.Type) && targetAttribute.Type == (Int32)CKA.CKA_LABEL)
                        {
                            byte[] labelAttribute = privateKeyInfo;
                            ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, labelAttribute);
                            privateKeyTemplate.Add(objectAttribute);
                        }
                        else if (!privateKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            privateKeyTemplate.Add(targetAttribute);
                        }
                    }
                    else
                    {
                        // Attributes not set by default are added only from two fixed lists; any
                        // other such attribute is left out of the template.
                        if (!privateKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            if (targetAttribute.Type == (Int32)CKA.CKA_TOKEN
                                || targetAttribute.Type == (Int32)CKA.CKA_PRIVATE
                                || targetAttribute.Type == (Int32)CKA.CKA_SENSITIVE
                                || targetAttribute.Type == (Int32)CKA.CKA_SIGN
                                || targetAttribute.Type == (Int32)CKA.CKA_DECRYPT)
                            {
                                // Convert.ToByte(true) is 1, a one-byte CK_BBOOL, so token,
                                // private, sensitive, sign and decrypt are switched on.
                                byte[] signAttribute = new DynamicByteProvider(new byte[] { Convert.ToByte(true) }).Bytes.ToArray();
                                ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, signAttribute);
                                privateKeyTemplate.Add(objectAttribute);
                            }
                        }

                        if (!privateKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            if (targetAttribute.Type == (Int32)CKA.CKA_UNWRAP
                                || targetAttribute.Type == (Int32)CKA.CKA_EXTRACTABLE
                                || targetAttribute.Type == (Int32)CKA.CKA_MODIFIABLE
                                || targetAttribute.Type == (Int32)CKA.CKA_SIGN_RECOVER
                                || targetAttribute.Type == (Int32)CKA.CKA_DERIVE)
                            {
                                // Value 0 turns unwrap, extract, modify, sign-recover and derive
                                // off for the private key.
                                byte[] eventAttribute = new DynamicByteProvider(new byte[] { Convert.ToByte(false) }).Bytes.ToArray();
                                ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, eventAttribute);
                                privateKeyTemplate.Add(objectAttribute);
                            }
                        }
                    }
                }

                // Public label follows the private one, e.g. Ana PublicKey for CN Ana.
                String publicKeyName = String.Format("{0} PublicKey", subject[X509Name.CN].ToString());

                byte[] publicKeyInfo = Encoding.Default.GetBytes(publicKeyName);

                List<ObjectAttribute> publicKeyTemplate = new List<ObjectAttribute>();

                // Same first-wins filtering as the private template, with public-key uses in the
                // lists.
                foreach (Tuple<ObjectAttribute, ClassAttribute> attributeClassType in generatePublicKeyList)
                {
                    ObjectAttribute targetAttribute = attributeClassType.Item1;
                    if (attributeClassType.Item2.GenerateSetByDefault)
                    {
                        if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type) && targetAttribute.Type == (Int32)CKA.CKA_ID)
                        {
                            // The public key gets the same ID bytes as the private key, which
                            // pairs the two on the token.
                            byte[] idAttribute = new DynamicByteProvider(Encoding.Default.GetBytes(privateKeyName)).Bytes.ToArray();
                            ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, idAttribute);
                            publicKeyTemplate.Add(objectAttribute);
                        }

                        if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type) && targetAttribute.Type == (Int32)CKA.CKA_LABEL)
                        {
                            byte[] labelAttribute = publicKeyInfo;
                            ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, labelAttribute);
                            publicKeyTemplate.Add(objectAttribute);
                        }
                        else if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            publicKeyTemplate.Add(targetAttribute);
                        }
                    }
                    else
                    {
                        if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            // Marks the public key as a token object and enables encrypt, verify,
                            // wrap, modify and verify-recover.
                            if (targetAttribute.Type == (Int32)CKA.CKA_TOKEN
                                || targetAttribute.Type == (Int32)CKA.CKA_PRIVATE
                                || targetAttribute.Type == (Int32)CKA.CKA_ENCRYPT
                                || targetAttribute.Type == (Int32)CKA.CKA_VERIFY
                                || targetAttribute.Type == (Int32)CKA.CKA_WRAP
                                || targetAttribute.Type == (Int32)CKA.CKA_MODIFIABLE
                                || targetAttribute.Type == (Int32)CKA.CKA_VERIFY_RECOVER)
                            {
                                byte[] signAttribute = new DynamicByteProvider(new byte[] { Convert.ToByte(true) }).Bytes.ToArray();
                                ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, signAttribute);
                                publicKeyTemplate.Add(objectAttribute);
                            }
                        }

                        if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            if (targetAttribute.Type == (Int32)CKA.CKA_MODULUS_BITS)
                            {
                                // 1024*2 asks for a 2048-bit modulus.
                                ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, (ulong)(1024*2));
                                publicKeyTemplate.Add(objectAttribute);
                            }
                        }

                        if (!publicKeyTemplate.Exists(x => x.Type == targetAttribute.Type))
                        {
                            if (targetAttribute.Type == (Int32)CKA.CKA_PUBLIC_EXPONENT)
                            {
                                // Bytes 01 00 01 are the big-endian public exponent 65537.
                                byte[] eventAttribute = new DynamicByteProvider(new byte[] { 1, 0, 1 }).Bytes.ToArray();
                                ObjectAttribute objectAttribute = new ObjectAttribute(targetAttribute.Type, eventAttribute);
                                publicKeyTemplate.Add(objectAttribute);
                            }
                        }
                    }
                }

                Byte[] pkcs10 = null;


                // The key type is fixed to RSA and the CSR is signed with SHA-256; the password is
                // passed through to the slot call unchanged.
                slot.GenerateAsymmetricKeyPairAndCSRTogether(
                        CKK.CKK_RSA,
                        privateKeyTemplate,
                        publicKeyTemplate,
                        null,
                        password,
                        subject,
                        subjectAlternateName,
                        HashAlgorithm.SHA256,
                        out pkcs10);

                
                if (pkcs10 != null)
                {
                    // Puts the live slot back into the session so ImportCertificate uses it and
                    // not a disposed one.
                    this._sessionData.SlotObject = slot;

                    // Base64 output is plain ASCII bytes, so SaveCSRGenerated can decode it as
                    // UTF-8 text for posting.
                    byte[] csrBytes = Org.BouncyCastle.Utilities.Encoders.Base64.Encode(pkcs10);

                    SaveCSRGenerated($"csr_{DateTime.Now.ToString("yyyyMMddHHmmssfff")}_{publicKeyString}",csrBytes);
                }
                else
                {
                    // The call can return without error yet leave the out value null; that case is
                    // reported as a failure.
                    return new ResultDTO((int)ResultDTO.ResultCodes.UnhandledErrorCode)
                    {
                        SuccessState = (int)ResultDTO.ResultStates.Failure,
                        HandledException = null,
                        Message = "Key generation executed with no exception, but returned a null value.",
                    };
                }

                return new ResultDTO((int)ResultDTO.ResultCodes.Ok)
                {
                    SuccessState = (int)ResultDTO.ResultStates.Success,
                };
            }
            catch(Exception e)
            {
                return new ResultDTO((int)ResultDTO.ResultCodes.UnhandledErrorCode)
                {
                    SuccessState = (int)ResultDTO.ResultStates.Failure,
                    HandledException = e,
                    Message = e.Message,
                };
            }
        }


        /// <summary>
        /// Keeps the CSR only in memory, as both bytes and text; a decoding error becomes a generic
        /// exception.
        /// </summary>
        public void SaveCSRGenerated(String filename, byte[] csr)
        {
            try
            {
                this._csr = csr;
                this._csrString = Encoding.UTF8.GetString(csr);
            }
            catch
            {
                throw new Exception("Failed to save finalized CSR file as backup.");
            }
        }

        public async Task<ResultDTO> ImportCertificateAsync()
        {
            // Runs on the thread pool like CSR generation, because writing to the token blocks.
            return await Task.Run(() =>
            {
                return ImportCertificate();
            });
        }

        private ResultDTO ImportCertificate()
        {
            // Accepts the Base64 text from either the download or a loaded backup.
            byte[] bytes = Org.BouncyCastle.Utilities.Encoders.Base64.Decode(_certificateFlat);
            X509Certificate2 remoteCertificate = new X509Certificate2();
            remoteCertificate.Import(bytes);

            string exp = remoteCertificate.GetExpirationDateString();
            string issuer = remoteCertificate.Issuer;
            string effectiveDate = remoteCertificate.GetEffectiveDateString();
            string fullName = remoteCertificate.GetNameInfo(X509NameType.SimpleName, true);
            // Replaced with the raw encoding of the parsed certificate, which BouncyCastle parses
            // again in ImportCertificateInner.
            bytes = remoteCertificate.GetRawCertData();

            // The session's slot, which GenerateCSRPairedKeys replaces when the token was
            // reinserted; _selectedSlot may then be the disposed one.
            return ImportCertificateInner(bytes, (Pkcs11Slot)_sessionData.SlotObject);
        }

        /// <summary>
        /// Builds a PKCS#11 certificate object from the encoded certificate and writes it to the
        /// given slot.
        /// </summary>
        public ResultDTO ImportCertificateInner(Byte[] fileContent, Pkcs11Slot slot)
        {
            try
            {
                X509CertificateParser cp = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate cert = cp.ReadCertificate(fileContent);

                // Certificate fingerprint
                using (System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed())
                {
                    sha1.ComputeHash(cert.GetEncoded());
                }

                // Common Name
                String commonName = null;
                // The first CN value becomes the label; a subject without a CN leaves it null,
                // GetBytes then throws, and the catch returns a failure.
                var subject = Utils.ParseX509Name(cert.SubjectDN);

                if (subject.ContainsKey(X509ObjectIdentifiers.CommonName.Id) && subject[X509ObjectIdentifiers.CommonName.Id].Count > 0)
                {
                    commonName = subject[X509ObjectIdentifiers.CommonName.Id][0];
                }
                String labelCommon = commonName;
                // Uses the same bytes as the key pair's ID when the issued CN equals the requested
                // one, e.g. both Ana, which links certificate and keys on the token.
                byte[] label = new DynamicByteProvider(Encoding.Default.GetBytes(labelCommon)).Bytes.ToArray();
                //Cert specific Attributes
                byte[] subjectBytes = new DynamicByteProvider(cert.SubjectDN.GetDerEncoded()).Bytes.ToArray();
                byte[] issuerBytes = new DynamicByteProvider(cert.IssuerDN.GetDerEncoded()).Bytes.ToArray();
                // The serial is wrapped as a DER INTEGER because PKCS#11 stores CKA_SERIAL_NUMBER
                // in DER form.
                byte[] serialBytes = new DynamicByteProvider(new DerInteger(cert.SerialNumber).GetDerEncoded()).Bytes.ToArray();
                byte[] value = new DynamicByteProvider(cert.GetEncoded()).Bytes.ToArray();  //Value

                // A public, modifiable X.509 certificate object that stays on the token, with
                // subject and issuer in DER form and the full certificate as its value.
                List<ObjectAttribute> template = new List<ObjectAttribute>()
                {
                    new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    new ObjectAttribute(CKA.CKA_TOKEN, true),
                    new ObjectAttribute(CKA.CKA_PRIVATE, false),
                    new ObjectAttribute(CKA.CKA_MODIFIABLE, true),
                    new ObjectAttribute(CKA.CKA_LABEL, labelCommon),
                    new ObjectAttribute(CKA.CKA_ID, label),
                    new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                    new ObjectAttribute(CKA.CKA_SUBJECT, subjectBytes),
                    new ObjectAttribute(CKA.CKA_ISSUER, issuerBytes),
                    new ObjectAttribute(CKA.CKA_SERIAL_NUMBER, serialBytes),
                    new ObjectAttribute(CKA.CKA_VALUE, value)
                };

                // The certificate is written before the label is saved or the backup deleted, so a
                // failed write keeps both the old state and the backup file.
                slot.CreateObject(template);

                SaveCommonLabel(labelCommon);

                DiscardCertificate(_certificateName);

                return new ResultDTO((int)ResultDTO.ResultCodes.UnhandledErrorCode)
                {
                    SuccessState = (int)ResultDTO.ResultStates.Success
                };
            }
            catch (Exception e)
            {
                return new ResultDTO((int)ResultDTO.ResultCodes.UnhandledErrorCode)
                {
                    SuccessState = (int)ResultDTO.ResultStates.Failure,
                    Message = e.Message,
                    HandledException = e
                };
            }
        }

        /// <summary>
        /// The stored label is what FinishEnrollStep reports as CommonLabel.
        /// </summary>
        private void SaveCommonLabel(String labelCommon)
        {
            this._commonLabel = labelCommon;
        }

        #endregion
    }
}
