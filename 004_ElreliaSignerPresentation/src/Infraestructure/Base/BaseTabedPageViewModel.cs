/*
 * Page base for tabbed pages, adding nothing to the page base's navigation behaviour.
 */
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Infraestructure.Base
{
    public class BaseTabedPageViewModel : BasePageViewModel
    {
        public BaseTabedPageViewModel(IRegionManager regionManager) : base(regionManager) { }      
    }
}
