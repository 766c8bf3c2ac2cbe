/*
 * Second step of the verify wizard. The user picks a certificate file through the file explorer
 * service, and the chosen path goes straight to the verify process service. On arrival the step
 * marks step 2 in the verify progress region. Next is allowed at any time, even before a file is
 * chosen.
 */
using Prism.Commands;
using Prism.Regions;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Prism.Events;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Microsoft.Practices.Unity;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Utils.ExtensionTools;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Newtonsoft.Json;
using Elrelia.Signer.API.DataTransferObjects;

namespace Elrelia.Signer.Presentation.Modules.Verify
{
    public class SelectCertFileViewModel : BaseStepViewModel
    {
        private string _sourcePath;
        public string SourcePath
        {
            get { return _sourcePath; }
            set
            {
                SetProperty(ref _sourcePath, value);
            }
        }

        public Prism.Commands.DelegateCommand SelectSourceFileCommand { get; private set; }

        private IFileExplorerService _fileExplorerService;

        private IVerifyProcessService _verifyService;

        public SelectCertFileViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal,
            IFileExplorerService fileExplorerService,
            IVerifyProcessService verifyProcessService
        ) : base(regionManager, navigationJournal)
        {
            _fileExplorerService = fileExplorerService;
            SelectSourceFileCommand = new DelegateCommand(SelectSourceFile);
            _verifyService = verifyProcessService;
            StepRegion = RegionNames.StepVerifyRegion;
        }

        /// <summary>
        /// There is no check that a file has been chosen before moving on.
        /// </summary>
        internal override bool CanNavigateNext(string arg) => true;

        public void SelectSourceFile()
        {
            // Whatever SelectFile returns, including its result for a dismissed dialog, is shown
            // in SourcePath and forwarded to the service without any check.
            SourcePath = _fileExplorerService.SelectFile();
            _verifyService.SetCertificatePath(SourcePath);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            _regionManager.RequestNavigate(RegionNames.StepVerifyProgressRegion, "WizardProgress",
               new NavigationParameters("process=verify&step=2"));
        }
    }
}
