/*
 * Lets the user pick input files, an output folder and a token certificate, sign the files, and
 * read a one-line outcome. Each choice is stored in the internal fields files, outputFolder and
 * cert, and Sign reads them. Sign will not run until a folder and a certificate are set. It then
 * passes the files to SignWorker.SignMultiple with the loaded configuration and reduces the
 * per-file results to OK, warning or error. SendReport builds a mail from the newest header report
 * in TreeLogger and opens MailSender with it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.DataStructures;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Core.Utils.CRLogger.Models;
using Elrelia.Signer.Service;
using Elrelia.Signer.View.Properties;

namespace Elrelia.Signer.View
{
	/// <summary>
	/// Main window: the files, the output folder and the certificate are chosen, then signed with
	/// SignWorker. Messages and the outcome show in the status line.
	/// </summary>
	public class LiteSigner : Form
	{
		/// <summary>
		/// Empty until files are chosen; Sign checks only the folder and the certificate, so it
		/// still runs with an empty list.
		/// </summary>
		internal List<string> files = new List<string>();
		internal string outputFolder;
		internal Certificate cert;
		internal Label status = new Label { Location = new Point(12, 270), Size = new Size(496, 40) };
		private ListBox filesList = new ListBox { Location = new Point(12, 12), Size = new Size(330, 121) };
		private Label folderLabel = new Label { Location = new Point(12, 145), Size = new Size(330, 23) };
		private Label certLabel = new Label { Location = new Point(12, 180), Size = new Size(330, 40) };

		public LiteSigner()
		{
			Text = "Elrelia Signer";
			ClientSize = new Size(520, 320);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			Controls.AddRange(new Control[] { filesList, folderLabel, certLabel, status,
				NewButton("Archivos...", 355, 12, 153, (s, e) => ChooseFiles()),
				NewButton("Carpeta de destino...", 355, 140, 153, (s, e) => ChooseFolder()),
				NewButton(Resources.SelectCert, 355, 180, 153, (s, e) => ChooseCertificate()),
				NewButton("Firmar", 12, 230, 120, async (s, e) => await Sign()),
				NewButton("Enviar reporte", 140, 230, 120, (s, e) => SendReport()),
				NewButton("Restablecer configuración", 268, 230, 240, (s, e) => ResetConfiguration()) });
		}

		private static Button NewButton(string text, int x, int y, int width, EventHandler click)
		{
			Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 28) };
			button.Click += click;
			return button;
		}

		private void ChooseFiles()
		{
			using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					// A new selection replaces the previous one instead of adding to it, and the
					// ListBox is rebound to the new list; a cancelled dialog keeps the old list.
					files = dialog.FileNames.ToList();
					filesList.DataSource = files;
				}
			}
		}

		private void ChooseFolder()
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					folderLabel.Text = outputFolder = dialog.SelectedPath;
			}
		}

		/// <summary>
		/// CertSelectForm resolves the token and certificate while it is built; its Cert stays null
		/// when nothing was chosen.
		/// </summary>
		internal void ChooseCertificate()
		{
			using (CertSelectForm form = new CertSelectForm())
			{
				form.ShowDialog(this);
				// Read before the form is disposed; when the dialog ends with no choice this sets
				// cert back to null, so an earlier certificate is dropped.
				cert = form.Cert;
			}
			// The label shows the subject DN of the signing certificate, or the not-selected text
			// when cert is null.
			certLabel.Text = cert == null ? Resources.CertNotSelected : cert.SigningCertificate.SubjectDN.ToString();
		}

		internal async Task Sign()
		{
			// The folder is checked before the certificate, so with neither set only the folder
			// message shows.
			if (string.IsNullOrEmpty(outputFolder))
			{
				status.Text = Resources.DirectoryOutput;
				return;
			}
			if (cert == null)
			{
				status.Text = Resources.CertNotSelected;
				return;
			}
			// The configuration is loaded anew on every call rather than kept in the form.
			List<Result> results = await new SignWorker().SignMultiple(files, cert, Configuration.Load(), outputFolder);
			// The Result built from the list gives one SuccessState for the whole batch; any state
			// other than OK or warning shows the errors message.
			int state = new Result(results).SuccessState;
			status.Text = state == Result.RESULT_OK ? Resources.ReportNoErrorsFound
				: state == Result.RESULT_WARNING ? Resources.ReportWarningsFound : Resources.ReportErrorsFound;
		}

		internal void SendReport()
		{
			using (MailSender sender = new MailSender { baseMail = BuildReportMail() })
				sender.ShowDialog(this);
		}

		/// <summary>
		/// The report of the last signing: the header of the newest report tree, with the most
		/// severe report inside it as the detail.
		/// </summary>
		private SMTPMail BuildReportMail()
		{
			// Last throws InvalidOperationException when no header report has been logged yet.
			Report header = TreeLogger.Instance.Reports.Last(x => x.IsHeader);
			// Without child reports the header is its own detail; otherwise the most severe report
			// under it is used.
			Report detail = header.nodeRef == null ? header : TreeLogger.Instance.RecursiveReportComparison(header.nodeRef);
			string body = Resources.ReportHeaderEvent
				+ "\n" + Resources.ReportTimeOfOccurence + header.ReportTime
				+ "\n" + Resources.ReportHeaderContents + ": " + header.Contents
				+ "\n" + Resources.Separator
				+ "\n" + Resources.ReportHeaderDetail + ": " + detail.Contents
				+ "\n" + detail.Details;
			// Sender and recipient default to the helpdesk address.
			return new SMTPMail
			{
				Subject = header.LogLevel >= (int)Core.Utils.CRLogger.LogLevel.Exception ? Resources.ReportHeaderSubjectError
					: header.LogLevel == (int)Core.Utils.CRLogger.LogLevel.Warning ? Resources.ReportHeaderSubjectWarn : Resources.ReportHeaderSubjectInfo,
				Body = body
			};
		}

		internal void ResetConfiguration()
		{
			// Configuration.Restore runs only when Yes is chosen.
			if (MessageBox.Show(this, Resources.ConfirmResetConfig, Resources.Confirm, MessageBoxButtons.YesNo) == DialogResult.Yes)
				Configuration.Restore();
		}
	}
}
