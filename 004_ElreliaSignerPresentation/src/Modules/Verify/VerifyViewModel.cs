/*
 * Wizard step that starts verification as soon as it is shown and reports the outcome through
 * three flags: IsSigning while the service works, then either IsSuccess or IsError along with the
 * service's message. Progress strings from the service are written to ProgressText as they arrive.
 * Retry reruns the same flow, and Open lets the user open the verified file or its folder.
 */
using System.Diagnostics;
using System.IO;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Prism.Commands;
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Modules.Verify
{
    internal class VerifyViewModel : BaseStepViewModel
    {
        /// <summary>
        /// Starts true so the busy state is shown before Verify runs.
        /// </summary>
        private bool _isSigning = true;
        private bool _isSuccess;
        private bool _isError;
        private string _progressText;
        private string _errorText;

        private IVerifyProcessService _verifyProcessService;

        public bool IsSigning
        {
            get { return _isSigning; }
            set { SetProperty(ref _isSigning, value); }
        }

        public bool IsSuccess
        {
            get { return _isSuccess; }
            set { SetProperty(ref _isSuccess, value); }
        }

        public bool IsError
        {
            get { return _isError; }
            set { SetProperty(ref _isError, value); }
        }

        public string ProgressText
        {
            get { return _progressText; }
            set { SetProperty(ref _progressText, value); }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set { SetProperty(ref _errorText, value); }
        }

        public DelegateCommand RetryCommand { get; set; }
        public DelegateCommand<string> OpenCommand { get; set; }

        public VerifyViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal, IVerifyProcessService verifyProcessService) : base(regionManager, navigationJournal)
        {
            _verifyProcessService = verifyProcessService;
            RetryCommand = new DelegateCommand(Verify);
            OpenCommand = new DelegateCommand<string>(Open);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Marks step 2 of the verify process in the progress region before starting
            // verification.
            _regionManager.RequestNavigate(RegionNames.StepVerifyProgressRegion, "WizardProgress", new NavigationParameters("process=verify&step=2"));
            Verify();
        }

        internal override bool CanNavigateNext(string arg)
        {
            return true;
        }

        /// <summary>
        /// As async void it returns to its caller at the first await, so navigation and Retry do
        /// not wait for the result; flags are reset first so a retry after an error shows only the
        /// busy state.
        /// </summary>
        public async void Verify()
        {
            IsError = false;
            IsSuccess = false;
            IsSigning = true;

            ResultDTO result = await _verifyProcessService.Verify((x) => { ProgressText = x; });

            IsSigning = false;

            // Any state other than Success is shown as an error with the result's message.
            if (result.SuccessState == (int)ResultDTO.ResultStates.Success)
                IsSuccess = true;
            else
            {
                IsError = true;
                ErrorText = result.Message;
            }
        }

        /// <summary>
        /// "File" opens the source path itself; any other argument opens the directory that
        /// contains that same path.
        /// </summary>
        private void Open(string which)
        {
            if (which == "File")
                Process.Start(_verifyProcessService.GetFileSource());
            else
                Process.Start(Path.GetDirectoryName(_verifyProcessService.GetFileSource()));
        }
    }
}
