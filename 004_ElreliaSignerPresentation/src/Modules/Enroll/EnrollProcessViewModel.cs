/*
 * Hosts the enrollment wizard page and its step region. On arrival it navigates that region to the
 * "AwaitConnection" view. The string command navigates the same region to whatever view name it is
 * given. Leaving the page cancels the enrollment through the shared enroll service before the base
 * navigation handling runs.
 */
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Prism.Events;
using Prism.Regions;
using Prism.Unity;
using Prism.Unity.Regions;
using System.Windows;
using System.Windows.Controls;

namespace Elrelia.Signer.Presentation.Modules.Enroll
{
    /// <summary>
    /// Process of Enroll
    /// </summary>
    public class EnrollProcessViewModel : BaseNavigablePageViewModel
    {
        private IEnrollProcessService _enrollService;
        public Prism.Commands.DelegateCommand<string> NavigateWizzardCommand { get; set; }

        public EnrollProcessViewModel(IEventAggregator eventAggregator,
            IRegionManager regionManager, 
            IEnrollProcessService enrollProcessService) : base(regionManager)
        {
            NavigateWizzardCommand = new Prism.Commands.DelegateCommand<string>(WizardNavigate);
            _enrollService = enrollProcessService;
            this.StepRegion = RegionNames.StepEnrollRegion;
        }

        public void WizardNavigate(string uri) => _regionManager.RequestNavigate(RegionNames.StepEnrollRegion, uri);

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // Every arrival restarts the wizard at its first step, so coming back to this page
            // never resumes a later step.
            WizardNavigate("AwaitConnection");
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // This runs on every departure from the page, including after a completed enrollment,
            // because no completion state is checked here.
            _enrollService.CancelProcess("User exited the process without completing.");
            base.OnNavigatedFrom(navigationContext);
        }
    }
}
