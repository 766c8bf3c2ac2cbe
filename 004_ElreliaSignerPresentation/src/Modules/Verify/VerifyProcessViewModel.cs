/*
 * Host page of the verify wizard: on arrival it loads the SelectVerifyMode step into the step
 * region, and its command lets the view jump to any step by URI.
 */
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Prism.Commands;
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Modules.Verify
{
    internal class VerifyProcessViewModel : BaseNavigablePageViewModel
    {
        public DelegateCommand<string> NavigateWizzardCommand { get; set; }

        public VerifyProcessViewModel(IRegionManager regionManager) : base(regionManager)
        {
            NavigateWizzardCommand = new DelegateCommand<string>(WizzardNavigate);
        }

        /// <summary>
        /// The URI is passed unchanged to region navigation, so it must name a view known to the
        /// region manager.
        /// </summary>
        public void WizzardNavigate(string uri)
        {
            _regionManager.RequestNavigate(RegionNames.StepVerifyRegion, uri);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            WizzardNavigate("SelectVerifyMode");
        }
    }
}
