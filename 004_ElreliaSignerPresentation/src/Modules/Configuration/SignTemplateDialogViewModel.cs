/*
 * Backs the sign-template edit dialog. The constructor loads the signature configuration and its
 * template dictionary. The Template setter points the template's TemplateID at an entry of that
 * dictionary. SaveConf merges the edited template into the configuration by name, saves it, runs
 * Callback and then closes the window. SignatureTemplates must be loaded before Template is set,
 * because the setter looks up keys in it.
 */
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    public class SignTemplateDialogViewModel : BaseConfigurationViewModel
    {

        private  Dictionary<int, object> _signatureTemplates;

        public Dictionary<int, object> SignatureTemplates
        {
            get { return _signatureTemplates; }
            set { SetProperty(ref _signatureTemplates, value); }
        }

        IFileExplorerService _fileExplorerService;

        public DelegateCommand SelectWatermakCommand { get; private set; }
        public void SelectWatermarkFile()
        {
            // Overwrites the watermark source of the template being edited with whatever the file
            // explorer returns, so Template must already be set.
            _template.WatermarkFrom = _fileExplorerService.SelectImage();
        }

        public Action Callback { get; set; }


        public SignTemplateDialogViewModel(IRegionManager regionManager, IConfigurationService configurationService, IApplicationCommands applicationCommands, IFileExplorerService fileExplorerService, Action close) : base(regionManager, configurationService, applicationCommands)
        {
            _fileExplorerService = fileExplorerService;

            var signatureConfigurationModel = _configurationService.getSignatureConfigurationModel();

            SignatureConfigurationModel = signatureConfigurationModel;

            SignatureTemplates = signatureConfigurationModel.SignatureTemplates;

            SelectWatermakCommand = new DelegateCommand(SelectWatermarkFile);

            // The owning window's close action is reused directly for Cancel, so cancelling saves
            // nothing and skips Callback.
            Cancel = new DelegateCommand(close);

            // Runs in a fixed order: the configuration is saved first, then Callback runs, and the
            // window closes last.
            SaveConf = new DelegateCommand(() =>
            {
                SaveConfiguration();
                Callback?.Invoke();
                close.Invoke();

            });
        }

        private SignTemplateModel _template;

        public SignTemplateModel Template
        {
            get { return _template; }
            set
            {
                SetProperty(ref _template, value);
            
                // Matches by key so the template holds the dictionary's own entry; a key that is
                // not in the dictionary yields the default pair (key 0, null value).
                if(_template!=null)
                {
                    this.Template.TemplateID = SignatureTemplates.FirstOrDefault(x => x.Key == _template.TemplateID.Key);
                }
            }
        }

        protected override void InitNestedProperty()
        {
        }

        
        protected void SaveConfiguration()
        {
            // A null or empty list is replaced with a fresh one, so the Add below always has a
            // list to work on.
            if (SignatureConfigurationModel.SignTemplates?.Any() != true)
                SignatureConfigurationModel.SignTemplates = new List<SignTemplateModel>();

            // Templates are identified by Name: an existing template with the same name is updated
            // field by field, otherwise the edited object itself is added.
            var template = SignatureConfigurationModel.SignTemplates.FirstOrDefault(x => x.Name == Template.Name);

            if (template != null)
            {
                template.Subject = Template.Subject;
                template.SubjectAlternativeNames = Template.SubjectAlternativeNames;
                template.WatermarkFrom = Template.WatermarkFrom;
                template.TemplateID = Template.TemplateID;
            }
            else
                SignatureConfigurationModel.SignTemplates.Add(Template);

            // Persists the whole configuration model, not only this template.
            _configurationService.SaveSignatureConfiguration(SignatureConfigurationModel);

        }

        public  ICommand Cancel { get; set; }
        public ICommand SaveConf { get; set; }

       
    }
}
