/*
 * Provides a Prism view model base with change-notifying busy and error state, and routes
 * navigation through the shared region manager. NavigateCommand passes a view name to the virtual
 * Navigate overloads, so a subclass that overrides them changes what the command does.
 */
using System;
using System.Linq.Expressions;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using log4net;
using Elrelia.Signer.Presentation.Infraestructure.Constants;

namespace Elrelia.Signer.Presentation.Infraestructure.Base
{
    public class BaseViewModel : BindableBase, INavigationAware
    {
        private bool _waiting;
        private ErrorModel _error;
        /// <summary>
        /// Protected so derived view models can navigate other regions directly, as the review step
        /// does for its progress and preview regions.
        /// </summary>
        protected readonly IRegionManager _regionManager;

        public bool Waiting
        {
            get { return _waiting; }
            set { SetProperty(ref _waiting, value); }
        }
        public ErrorModel Error
        {
            get { return _error; }
            set { SetProperty(ref _error, value); }
        }
        public DelegateCommand<string> NavigateCommand { get; set; }

        public BaseViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            NavigateCommand = new DelegateCommand<string>(Navigate);
        }

        /// <summary>
        /// A nested notifying model, so a view can bind both the visibility and the text of an
        /// error banner through the one Error property.
        /// </summary>
        public class ErrorModel : BindableBase
        {
            private bool _show;
            private string _message;

            public bool Show
            {
                get { return _show; }
                set { SetProperty(ref _show, value); }
            }
            public string Message
            {
                get { return _message; }
                set { SetProperty(ref _message, value); }
            }
        }

        #region INavigationAware
        /// <summary>
        /// Logs the target and sends it to the content region; NavigateCommand is bound to this
        /// overload.
        /// </summary>
        public virtual void Navigate(string uri)
        {
            LogManager.GetLogger("ApplicationLog").Info($"Navigating to {uri}");
            Navigate(RegionNames.ContentRegion, uri);
        }
        public virtual void Navigate(string regionName, string uri)
        {
            _regionManager.RequestNavigate(regionName, uri);
        }
        public void RegisterView(string regionName, Type view)
        {
            _regionManager.RegisterViewWithRegion(regionName, view);
        }
        public virtual void OnNavigatedTo(NavigationContext navigationContext) { }

        /// <summary>
        /// Returning true lets Prism reuse this existing instance when navigating to the view again
        /// rather than creating a new one.
        /// </summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }
        #endregion INavigationAware

        #region Static Methods

        /// <summary>
        /// Reads the member name from a lambda: () =&gt; AppearanceModel.Page gives "Page". The
        /// lambda body must be a plain member access.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            var memberExpression = propertyExpression.Body as MemberExpression;
            return memberExpression.Member.Name;
        }
        #endregion Static Methods
    }
}
