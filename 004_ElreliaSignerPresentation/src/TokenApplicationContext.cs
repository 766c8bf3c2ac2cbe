/*
 * Runs the enroll service as a tray-only WinForms application. The constructor shows a notify icon
 * with a single stop item and self-hosts an OWIN web server, configured by Startup, on a URL built
 * from the configuration. Exit hides the icon, disposes the server and ends the message loop.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Utils;
using Elrelia.Signer.Presentation.Helpers.SelfService;
using Elrelia.Signer.Presentation.Properties;
using Microsoft.Owin.Hosting;
using System;
using System.Windows.Forms;

namespace Elrelia.Signer.Presentation
{
    public class TokenApplicationContext : ApplicationContext
    {
        #region Attributes

        private NotifyIcon notifyIcon;

        /// <summary>
        /// Stays null when startup fails, which Exit tolerates through its null-conditional
        /// Dispose.
        /// </summary>
        public IDisposable server;

        private string url;

        #endregion

        public TokenApplicationContext(EnrollConfigurationDTO config)
        {
            MenuItem exitMenuItem = new MenuItem("Detener", Exit);

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = Resources.icon;
            notifyIcon.Text = Constants.AppName +"- Enroll";
            notifyIcon.ContextMenu = new ContextMenu(new System.Windows.Forms.MenuItem[] {exitMenuItem });
            notifyIcon.Visible = true;

            url = UrlHelper.GetUrl(config);

            try
            {
                var options = new StartOptions();
                options.Urls.Add(url);

                // The host keeps listening until this handle is disposed.
                server = WebApp.Start<Startup>(url);
            }
            catch (Exception e)
            {
                // No service listens, so the tray icon is taken away and the user is told why.
                notifyIcon.Visible = false;
                MessageBox.Show("No se pudo iniciar el servicio en " + url + ": " + e.Message, Constants.AppName + " - Enroll");
            }            
        }

        public void Exit(object sender, EventArgs e)
        {
            // The icon is hidden before the process exits so that it does not linger in the tray.
            notifyIcon.Visible = false;
        
            server?.Dispose();

            Application.Exit();
        }
    }
}
