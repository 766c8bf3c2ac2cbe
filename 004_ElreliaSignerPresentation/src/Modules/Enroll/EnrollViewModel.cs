/*
 * Runs the final enrollment step as three asynchronous service calls in a fixed order: create the
 * CSR, download the certificate, then install it. Each call reports progress through a callback
 * that writes into ProgressText. The public Is* flags drive which stage the view shows. Three
 * private completion flags record which stages succeeded, so Retry resumes from the first
 * unfinished stage instead of starting over. A failed stage shows a localized message looked up by
 * the result's code name, or the service's own message if none is found. Restart returns the
 * wizard to token selection.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Properties;
using Microsoft.Practices.Unity;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Elrelia.Signer.Presentation.Modules.Enroll
{
    public class EnrollViewModel : BaseStepViewModel
    {
        /// <summary>
        /// All display flags start true, but Install overwrites each of them on arrival, so these
        /// initial values only show before navigation completes.
        /// </summary>
        private bool _isInstalling = true;
        public bool IsInstalling
        {
            get { return _isInstalling; }
            set
            { SetProperty(ref _isInstalling, value); }
        }

        private bool _isDownloading = true;
        public bool IsDownloading
        {
            get { return _isDownloading; }
            set
            { SetProperty(ref _isDownloading, value); }
        }

        private bool _isGeneratingCSR = true;
        public bool IsGeneratingCSR
        {
            get { return _isGeneratingCSR; }
            set
            { SetProperty(ref _isGeneratingCSR, value); }
        }

        private bool _isSuccess = true;
        public bool IsSuccess
        {
            get { return _isSuccess; }
            set
            { SetProperty(ref _isSuccess, value); }
        }

        private bool _isError = true;
        public bool IsError
        {
            get { return _isError; }
            set
            { SetProperty(ref _isError, value); }
        }

        /// <summary>
        /// These flags become true only when a stage succeeds and are reset only by Install. Retry
        /// reads them to skip stages that are already done.
        /// </summary>
        private bool _completedGeneratingCSR = false;
        private bool _completedDownload = false;
        private bool _completedInstallation = false;

        private string _progressText;
        public string ProgressText
        {
            get { return _progressText; }
            set
            { SetProperty(ref _progressText, value); }
        }

        private string _errorText;
        public string ErrorText
        {
            get { return _errorText; }
            set
            { SetProperty(ref _errorText, value); }
        }

        public Prism.Commands.DelegateCommand RetryCommand { get; set; }

        public Prism.Commands.DelegateCommand RestartCommand { get; set; }

        public Prism.Commands.DelegateCommand<string> OpenCommand { get; set; }

        IEnrollProcessService _enrollProcessService;

        public EnrollViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal,
            IEnrollProcessService enrollProcessService) : base(regionManager, navigationJournal)
        {
            _enrollProcessService = enrollProcessService;
            RetryCommand = new DelegateCommand(Retry);
            RestartCommand = new DelegateCommand(Restart);
        }

        /// <summary>
        /// This step places no condition on moving on.
        /// </summary>
        internal override bool CanNavigateNext(string arg) => true;

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // Marks step 3 of the enroll process in the progress view, then starts the whole
            // sequence, so every arrival reruns all three stages from scratch.
            _regionManager.RequestNavigate(RegionNames.StepEnrollProgressRegion, "WizardProgress",
                   new NavigationParameters("process=enroll&step=3"));
            Install();
        }

        public void Restart()
        {
            // Sends the wizard back to token selection, where a token and slot must be chosen
            // again.
            NavigateWizzardCommand.Execute("SelectToken");
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it, and the exception rethrown in
        /// the catch surfaces on the calling synchronization context rather than to the caller.
        /// </summary>
        public async void Install()
        {
            // Clears both display and completion state so that a repeated run begins at the CSR
            // stage.
            IsError = false;
            IsSuccess = false;
            IsInstalling = false;
            IsDownloading = false;

            _completedGeneratingCSR = false;
            _completedDownload = false;
            _completedInstallation = false;

            try
            {

                IsGeneratingCSR = true;
                ResultDTO result = await _enrollProcessService.CreateCSRAsync((x) => ProgressText = x);
                // A failure returns with IsGeneratingCSR still true and the CSR completion flag
                // false, so Retry repeats this stage.
                if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                {
                    IsError = true;
                    // The resource is looked up by CodeName; for example, a code name with no
                    // matching resource gives null, and ErrorText falls back to result.Message.
                    ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                    if(string.IsNullOrEmpty(ErrorText))
                    {
                        ErrorText = result.Message;
                    }
                    return;
                }
                else
                {
                    // Hands the display over from CSR generation to downloading.
                    _completedGeneratingCSR = true;
                    IsGeneratingCSR = false;
                    IsDownloading = true;
                }

                result = await _enrollProcessService.DownloadCertificateAsync((x) => ProgressText = x);
                if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                {
                    IsError = true;
                    ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                    if (string.IsNullOrEmpty(ErrorText))
                    {
                        ErrorText = result.Message;
                    }
                    return;
                }
                else
                {
                    // The download is recorded as done, so Retry would skip straight to
                    // installation.
                    _completedDownload = true;
                    IsDownloading = false;
                    IsInstalling = true;
                }

                // Unlike the first two stages, an install failure does not return.
                result = await _enrollProcessService.InstallCertificateAsync((x) => ProgressText = x);
                if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                {
                    IsError = true;
                    ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                    if (string.IsNullOrEmpty(ErrorText))
                    {
                        ErrorText = result.Message;
                    }
                }
                else
                {
                    IsSuccess = true;
                    _completedInstallation = true;
                }
                // IsInstalling is cleared and FinishEnrollStep is called whether the install
                // succeeded or failed.
                IsInstalling = false;
                _enrollProcessService.FinishEnrollStep();
            }
            catch (Exception ex)
            {
                // Any exception clears every in-progress flag and raises the error state before
                // rethrowing. ErrorText keeps whatever it held before.
                IsDownloading = false;
                IsError = true;
                IsInstalling = false;
                IsGeneratingCSR = false;
                throw ex;
            }
        }

        /// <summary>
        /// Resumes from the first stage whose completion flag is false. For example, if the CSR
        /// succeeded and the download failed, only the download and the install run again.
        /// Completion flags are not reset here.
        /// </summary>
        public async void Retry()
        {
            IsError = false;
            IsSuccess = false;
            IsInstalling = false;
            IsDownloading = false;

            try
            {

                if (!_completedGeneratingCSR)
                {
                    IsGeneratingCSR = true;
                    ResultDTO result = await _enrollProcessService.CreateCSRAsync((x) => ProgressText = x);
                    if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                    {
                        IsError = true;
                        ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                        if (string.IsNullOrEmpty(ErrorText))
                        {
                            ErrorText = result.Message;
                        }
                        return;
                    }
                    else
                    {
                        _completedGeneratingCSR = true;
                        IsGeneratingCSR = false;
                    }
                }
                // When the CSR stage was skipped, IsGeneratingCSR is already false from the
                // earlier successful run.
                if (!_completedDownload)
                {
                    IsDownloading = true;
                    ResultDTO result = await _enrollProcessService.DownloadCertificateAsync((x) => ProgressText = x);
                    if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                    {
                        IsError = true;
                        ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                        if (string.IsNullOrEmpty(ErrorText))
                        {
                            ErrorText = result.Message;
                        }
                        return;
                    }
                    else
                    {
                        _completedDownload = true;
                        IsDownloading = false;
                    }
                }
                // On a failed install this block runs again; after a successful install it is
                // skipped.
                if (!_completedInstallation)
                {
                    IsInstalling = true;

                    ResultDTO result = await _enrollProcessService.InstallCertificateAsync((x) => ProgressText = x);
                    if (result.SuccessState != (int)ResultDTO.ResultStates.Success)
                    {
                        IsError = true;
                        ErrorText = Resources.ResourceManager.GetString(result.CodeName);
                        if (string.IsNullOrEmpty(ErrorText))
                        {
                            ErrorText = result.Message;
                        }
                    }
                    else
                    {
                        IsSuccess = true;
                        _completedInstallation = true;
                    }
                    IsInstalling = false;
                }
                // This runs whenever no earlier stage returned, including after an install
                // failure.
                _enrollProcessService.FinishEnrollStep();
            }
            catch (Exception ex)
            {
                // Same recovery as in Install: the flags are cleared, the error is shown and the
                // exception is rethrown.
                IsDownloading = false;
                IsError = true;
                IsInstalling = false;
                IsGeneratingCSR = false;
                throw ex;
            }
        }
    }
}
