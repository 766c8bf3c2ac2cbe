/*
 * Code-behind for a MahApps Flyout whose constructor only loads its XAML-defined content.
 */
using MahApps.Metro.Controls;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    /// <summary>
    /// Interaction logic for QuickConfiguration.xaml
    /// </summary>
    public partial class QuickConfiguration : Flyout
    {
        public QuickConfiguration()
        {
            InitializeComponent();
        }
    }
}
