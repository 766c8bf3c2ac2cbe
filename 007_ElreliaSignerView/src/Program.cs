using System;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.View.Properties;

namespace Elrelia.Signer.View
{
	/// <summary>
	/// Logging, culture and exception handlers are all set up before the main window exists.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Punto de entrada principal de la aplicación.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Configured first so the launch message and any early failure are logged.
			log4net.Config.XmlConfigurator.Configure();

			// Set culture
			Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("es-AR");
			// Set before any form or resource loads, so UI strings and number and date formatting
			// use es-AR.
			Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("es-AR");

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Init logic
			SetExceptionHandler();
			TreeLogger.Instance.ReportProgress("Elrelia signer launched", false);
			Application.Run(new LiteSigner());
		}

		private static void SetExceptionHandler()
        {
			// SetUnhandledExceptionMode only works before the first window is created, so this
			// must stay ahead of Application.Run.
			Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
			// Set the unhandled exception mode to force all Windows Forms errors to go through
			// our handler.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

			// Add the event handler for handling non-UI thread exceptions to the event. 
			AppDomain.CurrentDomain.UnhandledException += new
			UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
		}

		/// <summary>
		/// Logs the exception and shows it with its stack trace. The application keeps running
		/// after the dialog closes.
		/// </summary>
		private static void Application_ThreadException(Object sender, ThreadExceptionEventArgs t)
		{
			TreeLogger.Instance.ReportException(t.Exception);
			ShowThreadExceptionDialog(Properties.Resources.UnhandledError, t.Exception);
		}

		// NOTE: This exception cannot be kept from terminating the application it can only 
		// log the event.

		private static void CurrentDomain_UnhandledException(Object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				// If ExceptionObject is not an Exception, the cast throws and ends up in the catch
				// below.
				TreeLogger.Instance.ReportException((Exception)e.ExceptionObject);
			}
			catch (Exception excp)
			{
				try
				{
					System.Windows.Forms.MessageBox.Show(Resources.FatalError + excp.Message, Resources.FatalError,
					MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				finally
				{
					Application.Exit();
				}
			}
		}

		// Creates the error message and displays it.
		private static DialogResult ShowThreadExceptionDialog(string title, Exception e)
		{
			string errorMsg = Properties.Resources.UnhandledErrorDescription + e.Message + "\n\n" + e.StackTrace;
			return System.Windows.Forms.MessageBox.Show(errorMsg, title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
		}
	}
}
