/*
 * Base for wizard steps: NavigateWizzardCommand runs the step's validation, then its
 * pre-navigation hook, then asks the region manager to show the given view in StepRegion, while
 * GoBackCommand steps back through the navigation journal. Derived steps decide through
 * CanNavigateNext when the next command is enabled.
 */
using Prism.Commands;
using Prism.Regions;
using System;
using Elrelia.Signer.Presentation.Infraestructure.Constants;

namespace Elrelia.Signer.Presentation.Infraestructure.Base
{
    public abstract class BaseStepViewModel : BaseViewModel, INavigationAware
    {
        public DelegateCommand<String> NavigateWizzardCommand { get; set; }

        public DelegateCommand GoBackCommand { get; set; }

        public String StepRegion { get; set; } = RegionNames.StepRegion;
        private IRegionNavigationJournal _navigationJournal { get; set; }

        public BaseStepViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal) : base(regionManager) {
            // CanNavigateNext receives the same view name that the command passes to
            // WizzardNavigate.
            this.NavigateWizzardCommand = new DelegateCommand<String>(this.WizzardNavigate, this.CanNavigateNext);
            this.GoBackCommand = new DelegateCommand(this.GoBack);
            this._navigationJournal = navigationJournal;
        }

        internal virtual Boolean ValidateBeforeNavigateNext() { return true; }

        internal abstract Boolean CanNavigateNext(string arg);

        internal virtual void OnNavigateNext() { }

        public void WizzardNavigate(String uri) {
            var navigationValidated = ValidateBeforeNavigateNext();
            // When validation fails nothing happens: the hook is skipped and the step region keeps
            // its current view.
            if (navigationValidated) {
                this.OnNavigateNext();
                this._regionManager.RequestNavigate(StepRegion, uri);
            }
        }

        public void GoBack() {
            this._navigationJournal.GoBack();
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Replaces the constructor's journal with the one of the region that navigated here,
            // so GoBack follows that region's history.
            this._navigationJournal = navigationContext.NavigationService.Journal;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
