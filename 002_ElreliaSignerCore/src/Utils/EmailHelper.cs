/*
 * Builds and sends one report mail per call through the shared SMTPManager. The body is plain
 * text: the version line, then each contact and other-information pair as "key: value", then the
 * report's time, contents and details. Files this method creates itself (the report's JSON and the
 * copies of the log files) are tracked as temporary and deleted once sending ends, whether it
 * succeeded or threw. Files the caller passes in are attached but left in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Core.Utils.CRLogger.Models;
using log4net;
using log4net.Appender;

namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// Sends a report mail to the helpdesk: the version, the contact and other information and the
    /// report in the body; the report (as JSON), the application log and the given files attached.
    /// </summary>
    public class EmailHelper
    {
        public static void SendReportMail(string versionName, Report report, bool attachApplog, string[] fileAttachments, Dictionary<string, string> contactInformation, Dictionary<string, string> otherInformation)
        {
            // Host and port are written into the singleton on every call, so each send uses the
            // values from Constants.
            SMTPManager.Instance.Host = Constants.SMTP_HOST;
            SMTPManager.Instance.Port = Constants.SMTP_PORT;

            SMTPMail mail = new SMTPMail();
            mail.Subject = Resource.EmailSubject + " - " + versionName;
            List<string> temporaryFiles = new List<string>();
            StringBuilder body = new StringBuilder();
            body.AppendLine(versionName);
            AppendInformation(body, contactInformation);
            AppendInformation(body, otherInformation);

            if (report != null)
            {
                body.AppendLine();
                body.AppendLine(report.ReportTime + " - " + report.Contents);
                body.AppendLine(report.Details);
                // The JSON file is recorded before the try block, so the finally block deletes it
                // even when attaching or sending fails.
                temporaryFiles.Add(JsonReportLoggerHandler.SaveForAttachment(report));
            }

            try
            {
                if (attachApplog)
                    temporaryFiles.AddRange(CopyApplicationLog());

                // Temporary files come first in the attachment list, followed by the caller's
                // paths; a null array adds nothing.
                mail.Attachments.AddRange(temporaryFiles);
                if (fileAttachments != null)
                    mail.Attachments.AddRange(fileAttachments);
                mail.Body = body.ToString();
                mail.Send();
            }
            finally
            {
                // This runs after Send has returned or thrown. SMTPManager disposes its message
                // before returning, which releases the attached files.
                foreach (var file in temporaryFiles)
                    File.Delete(file);
            }
        }

        private static void AppendInformation(StringBuilder body, Dictionary<string, string> information)
        {
            // A null dictionary adds no lines.
            if (information == null)
                return;
            foreach (var pair in information)
                body.AppendLine(pair.Key + ": " + pair.Value);
        }

        /// <summary>
        /// Copies the files the application log writes to (log4net file appenders), since log4net
        /// may keep them open.
        /// </summary>
        private static List<string> CopyApplicationLog()
        {
            List<string> copies = new List<string>();
            // Takes every file appender in the repository behind the "ApplicationLog" logger; with
            // none, the returned list is empty.
            var appenders = LogManager.GetLogger("ApplicationLog").Logger.Repository.GetAppenders().OfType<FileAppender>();

            foreach (var appender in appenders)
            {
                if (!File.Exists(appender.File))
                    continue;
                // For example, a log at C:\logs\app.log is copied to APP_DATA_PATH +
                // "Attachment_app.log"; FileMode.Create overwrites any leftover copy with that
                // name.
                string copy = Constants.APP_DATA_PATH + "Attachment_" + Path.GetFileName(appender.File);
                // FileShare.ReadWrite lets this open succeed while log4net still holds the file
                // open for writing.
                using (var source = new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var target = new FileStream(copy, FileMode.Create))
                {
                    source.CopyTo(target);
                }
                copies.Add(copy);
            }

            return copies;
        }
    }
}
