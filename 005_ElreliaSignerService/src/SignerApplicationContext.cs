using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Utils;
using Microsoft.Owin.Hosting;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Elrelia.Signer.Service
{
    /// <summary>
    /// The local signing service: a tray icon while the signing web API is served on 127.0.0.1.
    /// Its exit item stops the server and the application.
    /// </summary>
    public class SignerApplicationContext : ApplicationContext
    {
        #region Attributes

        private NotifyIcon notifyIcon;

        public IDisposable server;

        private string url;

        #endregion

        /// <summary>
        /// The base address the web API listens on, e.g. http://127.0.0.1:10011/.
        /// </summary>
        public string Url
        {
            get { return url; }
        }

        public SignerApplicationContext()
        {
            MenuItem exitMenuItem = new MenuItem("Detener", Exit);

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = Resources.icon;
            notifyIcon.Text = Constants.APP_NAME + " - Signer";
            notifyIcon.ContextMenu = new ContextMenu(new System.Windows.Forms.MenuItem[] { exitMenuItem });
            notifyIcon.Visible = true;

            // As the stored service configuration says: HTTPS on a port of 10016..10020, HTTP on the first free one of 10011..10022.
            url = UrlHelper.GetUrlAsync(ServiceConfiguration.Load().ServiceHTTPSMode).Result;

            try
            {
                server = WebApp.Start<Startup>(url);

                LogHelper.Log.Info("Signer service listening on " + url);
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Signer service could not listen on " + url, e);
            }
        }

        public void Exit(object sender, EventArgs e)
        {
            notifyIcon.Visible = false;

            server?.Dispose();

            Application.Exit();
        }

        /// <summary>
        /// Starts the desktop signer (the program stored in AccessPaths.SignerPresentation), where
        /// the configuration is changed.
        /// </summary>
        public static void OpenSigner(object sender, EventArgs e)
        {
            string path = AccessPaths.Load().SignerPresentation;

            if (string.IsNullOrEmpty(path))
            {
                LogHelper.Log.Warn("No signer program path is configured.");
                return;
            }

            Process.Start(path);
        }
    }
}
