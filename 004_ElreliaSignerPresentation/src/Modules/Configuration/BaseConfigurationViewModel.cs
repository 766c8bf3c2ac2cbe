/*
 * Common base for configuration screens. Each entry reloads the signature and web service
 * configuration, lets the subclass fill its own properties through InitNestedProperty, and
 * registers a save command on the application-wide SaveChangesCommand. Leaving the screen runs
 * that command and unregisters it. Save writes both configurations and sets _saved, so repeated
 * calls do nothing until the command clears the flag.
 */
using System.Linq.Expressions;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using Prism.Commands;
using Prism.Regions;
using Elrelia.Signer.Presentation.Infraestructure.Base;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    public abstract class BaseConfigurationViewModel : BaseViewModel
    {
        /// <summary>
        /// Set after a save; cleared on each entry and before each save through the save command
        /// (the shared save and the save on leaving), so edits made after an earlier save are
        /// written too.
        /// </summary>
        protected bool _saved;

        private SignatureConfigurationModel _signatureConfigurationModel;
        private WebserviceModel _webserviceConfigurationModel;

        private IApplicationCommands _applicationCommands;
        private DelegateCommand _saveCommand;

        protected IConfigurationService _configurationService;
        

        public SignatureConfigurationModel SignatureConfigurationModel
        {
            get { return _signatureConfigurationModel; }
            set
            {
                SetProperty(ref _signatureConfigurationModel, value);
            }
        }

        public WebserviceModel WebserviceConfigurationModel
        {
            get { return _webserviceConfigurationModel; }
            set
            {
                SetProperty(ref _webserviceConfigurationModel, value);
            }
        }

        public IApplicationCommands ApplicationCommands
        {
            get { return _applicationCommands; }
            set
            {
                SetProperty(ref _applicationCommands, value);
            }
        }

        public BaseConfigurationViewModel(
            IRegionManager regionManager,
            IConfigurationService configurationService,
            IApplicationCommands applicationCommands) : base(regionManager)
        {
            _applicationCommands = applicationCommands;
            // The command clears _saved before calling the virtual Save, so a subclass override
            // runs its own conversions as well.
            _saveCommand = new DelegateCommand(() =>
            {
                _saved = false;
                Save();
            });
            _configurationService = configurationService;
            
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // Fresh models are read on every entry, before InitNestedProperty, so subclasses bind
            // to the configuration as currently stored.
            SignatureConfigurationModel = _configurationService.getSignatureConfigurationModel();
            WebserviceConfigurationModel = _configurationService.getWebserviceConfigurationModel();
            InitNestedProperty();

            // Screens that return false from saveOnNavigateFrom neither register nor save on
            // leaving, so only a direct Save call writes them.
            if (saveOnNavigateFrom())
            {
                _applicationCommands.SaveChangesCommand.RegisterCommand(_saveCommand);
                _saved = false;
            }
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            if (saveOnNavigateFrom())
            {
                // Saving comes before unregistering, so a screen being left is written once and
                // then no longer answers the shared save.
                _saveCommand.Execute();
                ApplicationCommands.SaveChangesCommand.UnregisterCommand(_saveCommand);
            }
        }

        protected virtual bool saveOnNavigateFrom()
        {
            return true;
        }

        /// <summary>
        /// Called on every entry after both models are loaded; subclasses copy their part of the
        /// configuration here.
        /// </summary>
        protected abstract void InitNestedProperty();

        public virtual void Save()
        {
            if (!_saved)
            {
                // Both configurations are written together, even when this screen changed only one
                // of them.
                this._configurationService.SaveSignatureConfiguration(SignatureConfigurationModel);
                this._configurationService.SaveWebserviceConfiguration(WebserviceConfigurationModel);
                _saved = true;
            }
        }
    }
}
