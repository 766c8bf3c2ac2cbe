/*
 * First step of the enroll wizard: on each visit it starts an enroll process, shows the progress
 * bar at step 1, and waits for an EnrollRequestReceived event. When a request arrives, the request
 * and its result callback go to the enroll process service to finish this step, and the wizard
 * then moves to SelectToken. The next-step checks always pass, so the event is what drives this
 * step forward.
 */
using System;
using Prism.Regions;
using MahApps.Metro.Controls.Dialogs;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.API;
using Elrelia.Signer.Presentation.Model;
using Elrelia.Signer.Presentation.Helpers;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.API.Model.Response;
using Prism.Events;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Enroll.Model;

namespace Elrelia.Signer.Presentation.Modules.Enroll
{
    public class AwaitConnectionViewModel : BaseStepViewModel
    {
        readonly object _lockObj = new object();

        /// <summary>
        /// Kept across visits so OnNavigatedTo can remove the previous handler before subscribing
        /// again.
        /// </summary>
        private SubscriptionToken _subToken;
        private IDialogCoordinator _dialogCoordinatorService;
        private IEnrollProcessService _enrollProcessService;
        private IServiceAdministrator _serviceAdministrator;

        public AwaitConnectionViewModel(IRegionManager regionManager,
            IRegionNavigationJournal navigationJournal,
            IDialogCoordinator dialogCoordinatorService,
            IEnrollProcessService enrollProcessService,
            IServiceAdministrator serviceAdministrator) : base(regionManager, navigationJournal)
        {
            _dialogCoordinatorService = dialogCoordinatorService;
            _enrollProcessService = enrollProcessService;
            _serviceAdministrator = serviceAdministrator;
            // The base class uses this region for this step's wizard navigation.
            StepRegion = RegionNames.StepEnrollRegion;
        }

        /// <summary>
        /// Always true: this step adds no check before moving on.
        /// </summary>
        internal override bool ValidateBeforeNavigateNext()
        {
            return true;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Called on every visit, before the handler that can finish the step is subscribed.
            _enrollProcessService.InitiateProcess();
            // The progress view gets the process name and step number as query-string parameters,
            // here the enroll process at step 1.
            _regionManager.RequestNavigate(RegionNames.StepEnrollProgressRegion, "WizardProgress",
                new NavigationParameters($"process=enroll&step=1"));

            // Marks the step as waiting for a connection request.
            Waiting = true;

            // The handler runs on the UI thread, so the navigation that follows it can change the
            // wizard view directly. The view model is reused on each visit, so the previous visit's
            // subscription is removed first and a request is handled once.
            if (_subToken != null)
            {
                EventAggregatorSingleton.Instance.GetEvent<EnrollRequestReceived>().Unsubscribe(_subToken);
            }
            _subToken = EventAggregatorSingleton.Instance.GetEvent<EnrollRequestReceived>()
                .Subscribe((o) =>
                {
                    // The request goes to the enroll service before the wizard leaves this step
                    // for SelectToken.
                    AcknowledgeConnection(o.RequestParams, o.ResultCallback);
                    WizzardNavigate("SelectToken");
                }, ThreadOption.UIThread);
        }

        internal override bool CanNavigateNext(string arg)
        {
            return true;
        }

        /// <summary>
        /// Passes the request and the caller's callback on unchanged, so the enroll service, not
        /// this view model, calls back with the result and model.
        /// </summary>
        private void AcknowledgeConnection(EnrollRequest request, Action<ResultDTO, EnrollModel> stepThroughCallback)
        {
            _enrollProcessService.FinishAwaitConnectionStep(request, stepThroughCallback);            
        }
    }
}
