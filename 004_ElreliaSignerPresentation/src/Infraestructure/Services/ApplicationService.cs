/*
 * Reports the running WinForms application's product version through the IApplicationService
 * abstraction.
 */
using System.Windows.Forms;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class ApplicationService : IApplicationService
    {
        public string GetApplicationVersion()
        {
            return Application.ProductVersion;
        }
    }
}
