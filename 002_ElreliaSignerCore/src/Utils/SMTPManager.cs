/*
 * Holds one process-wide SMTP endpoint and turns an SMTPMail into a MailMessage, sent through a
 * new SmtpClient on each call.
 */
using System.Net.Mail;

namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// Shared SMTP settings and delivery for the report mails. Callers set Host and Port from
    /// Constants.SMTP_HOST/SMTP_PORT before sending.
    /// </summary>
    public class SMTPManager
    {
        /// <summary>
        /// Created on first access through Instance and then reused, so Host and Port set on it
        /// apply to every later send.
        /// </summary>
        private static SMTPManager _instance;

        public static SMTPManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new SMTPManager();
                return _instance;
            }
        }

        public string Host { get; set; }

        public int Port { get; set; }

        private SMTPManager()
        {
            Host = Constants.SMTP_HOST;
            Port = Constants.SMTP_PORT;
        }

        public void Send(SMTPMail mail)
        {
            using (MailMessage message = new MailMessage())
            {
                // From combines the address with its display name; To takes a single address
                // string.
                message.From = new MailAddress(mail.From, mail.FromName);
                message.To.Add(mail.To);
                message.Subject = mail.Subject;
                message.Body = mail.Body;
                // Each attachment is a file path opened here. Disposing the message at the end of
                // the using block releases those files.
                foreach (var file in mail.Attachments)
                    message.Attachments.Add(new Attachment(file));

                using (SmtpClient client = new SmtpClient(Host, Port))
                {
                    client.Send(message);
                }
            }
        }
    }
}
