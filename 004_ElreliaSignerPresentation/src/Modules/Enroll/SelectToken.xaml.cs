/*
 * Code-behind for the token selection view: it loads its XAML layout, then calls ForceFocus on the
 * shared main window instance.
 */
using Elrelia.Signer.Presentation.Utils.ExtensionTools;
using System.Windows.Controls;

namespace Elrelia.Signer.Presentation.Modules.Enroll
{
    public partial class SelectToken : UserControl
    {
        public SelectToken()
        {
            InitializeComponent();
            MainWindow.Instance.ForceFocus();
        }
    }
}
