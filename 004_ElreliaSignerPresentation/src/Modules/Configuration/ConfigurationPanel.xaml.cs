/*
 * Code-behind for a WPF user control whose content is defined in its XAML markup.
 */
using System.Windows.Controls;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationPanel.xaml
    /// </summary>
    public partial class ConfigurationPanel : UserControl
    {
        public ConfigurationPanel()
        {
            // Loads the XAML content; named elements stay null until this runs.
            InitializeComponent();
        }

    }
}
