/*
 * Page view model base that restores the shared navigation menu on arrival: when the navigation
 * region exists and currently shows no views, NavigationMenu is registered with it, so pages built
 * on this class show the menu while the plain page base clears it.
 */
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Modules.Shared;
using Prism.Regions;
using System;
using System.Linq;

namespace Elrelia.Signer.Presentation.Infraestructure.Base
{
    public class BaseNavigablePageViewModel : BasePageViewModel
    {
        protected String StepRegion = RegionNames.StepRegion;
        
        public BaseNavigablePageViewModel(IRegionManager regionManager) : base(regionManager) { }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if(this._regionManager.Regions.Any(x => x.Name == RegionNames.NavigationRegion))
                if(this._regionManager.Regions.FirstOrDefault(x => x.Name == RegionNames.NavigationRegion).ActiveViews.Count() == 0)
                    _regionManager.RegisterViewWithRegion(RegionNames.NavigationRegion, typeof(NavigationMenu));
        }
    }
}
