/*
 * First step of the verify wizard. On arrival it marks step 1 in the verify progress region, and
 * it allows Next with no condition. It holds the verify process service and exposes the two mode
 * commands for binding.
 */
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Microsoft.Practices.Unity;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Modules.Verify
{
    public class SelectVerifyModeViewModel : BaseStepViewModel
    {

        public Prism.Commands.DelegateCommand ToVerifyCommand { get; set; }

        public Prism.Commands.DelegateCommand ToHashCommand { get; set; }

        IVerifyProcessService _verifyProcessService;

        public SelectVerifyModeViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal,
            IVerifyProcessService verifyProcessService): base(regionManager, navigationJournal)
        {
            _verifyProcessService = verifyProcessService;
            StepRegion = RegionNames.StepVerifyRegion;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // The parameters give the shared WizardProgress view the process name and the current
            // step number.
            _regionManager.RequestNavigate(RegionNames.StepVerifyProgressRegion, "WizardProgress",
                new NavigationParameters("process=verify&step=1"));
        }

        internal override bool CanNavigateNext(string arg) => true;
    }

}
