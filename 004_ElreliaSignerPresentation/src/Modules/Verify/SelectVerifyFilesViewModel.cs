/*
 * Wizard step where the user picks what to verify, either one file or a whole directory, through
 * the file explorer service. Each picker command fills its own path property, and the IsSourceFile
 * and IsSourceDirectory flags select which mode is active. Moving forward hands the chosen path
 * and mode to the verify process service. Arriving at the step also updates the progress indicator
 * region.
 */
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using Prism.Commands;
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Modules.Verify
{
    public class SelectVerifyFilesViewModel : BaseStepViewModel
    {
        /// <summary>
        /// Single-file mode is the default; the constructor sets it again through the property so
        /// change notification fires.
        /// </summary>
        private bool _isSourceFile = true;
        private bool _isSourceDirectory;

        public bool IsSourceFile
        {
            get { return _isSourceFile; }
            set { SetProperty(ref _isSourceFile, value); }
        }

        public bool IsSourceDirectory
        {
            get { return _isSourceDirectory; }
            set { SetProperty(ref _isSourceDirectory, value); }
        }

        private string _sourcePath;

        public string SourcePath
        {
            get { return _sourcePath; }
            set { SetProperty(ref _sourcePath, value); }
        }

        private string _sourceDirectory;

        public string SourceDirectory
        {
            get { return _sourceDirectory; }
            set { SetProperty(ref _sourceDirectory, value); }
        }

        public DelegateCommand SelectSourceFileCommand { get; private set; }
        public DelegateCommand SelectSourceDiectoryCommand { get; private set; }

        private IFileExplorerService _fileExplorerService;
        private IVerifyProcessService _verifyProcessService;

        public SelectVerifyFilesViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal, IFileExplorerService fileExplorerService, IVerifyProcessService verifyProcessService) : base(regionManager, navigationJournal)
        {
            _fileExplorerService = fileExplorerService;
            _verifyProcessService = verifyProcessService;

            SelectSourceFileCommand = new DelegateCommand(SelectSourceFile);
            SelectSourceDiectoryCommand = new DelegateCommand(SelectSourceDirectory);

            IsSourceFile = true;
            // Tells the base class which region this step belongs to within the verify wizard.
            StepRegion = RegionNames.StepVerifyRegion;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Shows step 3 of the verify process in the progress region.
            _regionManager.RequestNavigate(RegionNames.StepVerifyProgressRegion, "WizardProgress", new NavigationParameters("process=verify&step=3"));
        }

        internal override void OnNavigateNext()
        {
            // Only IsSourceFile decides the branch; when it is false the directory path is passed,
            // whatever IsSourceDirectory holds.
            if (_isSourceFile)
            {
                _verifyProcessService.FinishSelectFileStep((int)FileSelectionType.SingleFile, SourcePath);
                return;
            }

            _verifyProcessService.FinishSelectFileStep((int)FileSelectionType.Directory, SourceDirectory);
        }

        /// <summary>
        /// Next is always enabled, so an empty or null path can reach the service.
        /// </summary>
        internal override bool CanNavigateNext(string arg)
        {
            return true;
        }

        public void SelectSourceFile()
        {
            // Replaces SourcePath with the dialog result, whatever it returns.
            SourcePath = _fileExplorerService.SelectFile();
        }

        public void SelectSourceDirectory()
        {
            SourceDirectory = _fileExplorerService.SelectDirectory();
        }
    }
}
