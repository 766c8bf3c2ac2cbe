/*
 * Shows and hides flyouts by name; CanShowFlyout lets callers check first.
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IFlyoutService
    {
        void ShowFlyout(string flyoutName);
        bool CanShowFlyout();
        void HideFlyout(string flyoutName);
    }
}
