/*
 * Base for full pages that records the navigation journal on arrival and removes every view from
 * the navigation region, hiding the menu that navigable pages show.
 */
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Prism.Regions;
using System.Linq;

namespace Elrelia.Signer.Presentation.Infraestructure.Base
{
    public class BasePageViewModel : BaseViewModel
    {
        protected IRegionNavigationJournal NavigationJournal { get; set; }

        public BasePageViewModel(IRegionManager regionManager) : base(regionManager) { }


        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.NavigationJournal = navigationContext.NavigationService.Journal;

            // Checked first because FirstOrDefault returns null when the region is not registered.
            if (this._regionManager.Regions.Any(x => x.Name == RegionNames.NavigationRegion))
                if (this._regionManager.Regions.FirstOrDefault(x => x.Name == RegionNames.NavigationRegion).ActiveViews.Count() > 0)
                    this._regionManager.Regions.FirstOrDefault(x => x.Name == RegionNames.NavigationRegion).RemoveAll();
        }
    }
}
