using System.Collections.Generic;

namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// A mail to the helpdesk: sender, recipient and subject default to the helpdesk strings of
    /// the resources; the caller fills Body (and Attachments, file paths) and calls Send.
    /// </summary>
    public class SMTPMail
    {
        public string From { get; set; } = Resource.EmailHelpdeskAddress;

        public string FromName { get; set; } = Resource.EmailHelpdeskNickname;

        public string To { get; set; } = Resource.EmailHelpdeskAddress;

        public string Subject { get; set; } = Resource.EmailSubject;

        public string Body { get; set; } = "";

        public List<string> Attachments { get; set; } = new List<string>();

        public void Send()
        {
            SMTPManager.Instance.Send(this);
        }
    }
}
