/*
 * View model for the main window. It picks the first content view and exposes version and
 * notification text for binding. The constructor asks the service administrator whether
 * registration has happened and places Login in the content region if it has, otherwise
 * ResetPassword. Every property setter goes through SetProperty so bound views see changes.
 */
using System.Collections.Generic;
using Elrelia.Signer.API;
using Elrelia.Signer.API.Utils;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Events;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Modules.Configuration;
using Elrelia.Signer.Presentation.Modules.Events;
using Elrelia.Signer.Presentation.Modules.Home;
using Elrelia.Signer.Presentation.Modules.Login;
using Microsoft.Practices.Unity;
using Prism.Events;
using Prism.Regions;

namespace Elrelia.Signer.Presentation
{
    public class MainWindowViewModel : BaseViewModel
    {
        #region Attributes

        private string _versionCode;
        private string _notification;
        private List<string> _notifications;

        #endregion

        #region Constructor

        public MainWindowViewModel(
            IRegionManager regionManager, 
            [Dependency] IEventAggregator eventAggregator,
            [Dependency] IApplicationService applicationService,
            [Dependency] IServiceAdministrator serviceAdministrator) : base(regionManager)
        {
            // The check runs once, at construction, so a later change in registration state does
            // not swap the view.
            if (serviceAdministrator.CheckHasBeenRegistered())
            {
                RegisterView(RegionNames.ContentRegion, typeof(Login));
            }
            else
            {
                RegisterView(RegionNames.ContentRegion, typeof(ResetPassword));
            }

            // For example, a version of 1.2.0 displays as "Versión: 1.2.0".
            VersionCode = "Versión: " + applicationService.GetApplicationVersion();
            // Starts with no notification. Notifications is never assigned here, so bindings must
            // cope with a null list.
            Notification = null;
        }


        #endregion

        #region Binding Props

        public string VersionCode
        {
            get { return _versionCode; }
            set { SetProperty(ref _versionCode, value); }
        }

        public string Notification
        {
            get { return _notification; }
            set { SetProperty(ref _notification, value); }
        }

        public List<string> Notifications
        {
            get { return _notifications; }
            // Only assigning a new list goes through this setter; adding to the existing list does
            // not.
            set { SetProperty(ref _notifications, value); }
        }

        #endregion
    }
}
