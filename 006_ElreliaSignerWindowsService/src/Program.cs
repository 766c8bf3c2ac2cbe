using Elrelia.Signer.Service;
using System;
using System.Windows.Forms;

namespace Elrelia.Signer.WindowsService
{
    /// <summary>
    /// The local signing service: the tray context serves the web API (this assembly's
    /// controllers) until its exit item is chosen.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SignerApplicationContext());
        }
    }
}
