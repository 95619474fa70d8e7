/*
 * Carries every setting for a single SMTP test send: server, port and security choice, timeout,
 * credentials, sender, recipients, content, attachments and extra headers. To, Cc and Bcc are each
 * one string and are not split here. The constructor creates the attachment and header lists
 * empty.
 */
using System.Collections.Generic;

namespace SimpleTroubleshooter
{
    public class SmtpParameters
    {
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public SmtpSecurityMode SecurityMode { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
        public int TimeoutSeconds { get; set; }

        public SmtpAuthType AuthType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public string FromAddress { get; set; }
        public string FromDisplayName { get; set; }
        public string ToAddresses { get; set; }
        public string CcAddresses { get; set; }
        public string BccAddresses { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }

        public List<string> AttachmentFilePaths { get; set; }
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same header name can appear more than
        /// once and order is kept.
        /// </summary>
        public List<KeyValuePair<string, string>> CustomHeaders { get; set; }

        public SmtpParameters()
        {
            AttachmentFilePaths = new List<string>();
            CustomHeaders = new List<KeyValuePair<string, string>>();
        }
    }
}
