/*
 * Modal window hosting SignTemplateDialogViewModel; it passes its own Close method as the view
 * model's close action, so the Cancel and Save commands can shut the window.
 */
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using Prism.Regions;
using System;
using System.Windows;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    /// <summary>
    /// Lógica de interacción para TemplatesDialog.xaml
    /// </summary>
    public partial class TemplatesDialog : Window
    {
        public TemplatesDialog(IRegionManager regionManager, IConfigurationService configurationService, IApplicationCommands applicationCommands, IFileExplorerService fileExplorerService)
        {
            InitializeComponent();
            DataContext = new SignTemplateDialogViewModel(regionManager, configurationService, applicationCommands, fileExplorerService, Close);
        }

        /// <summary>
        /// Template is assigned before the window opens, which triggers the TemplateID lookup; the
        /// call blocks until the window closes, and the callback, if given, runs only on save.
        /// </summary>
        public void ShowDialog(SignTemplateModel template, Action callback = null)
        {
            ((SignTemplateDialogViewModel)this.DataContext).Template = template;
            (this.DataContext as SignTemplateDialogViewModel).Callback = callback;
            this.ShowDialog();
        }
    }
}
