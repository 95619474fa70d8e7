/*
 * Describes one captured email: when it arrived and from which endpoint, the envelope sender and
 * recipients, the raw content and the subject.
 */
namespace SimpleTroubleshooter
{
    using System;
    using System.Collections.Generic;

    public class ReceivedEmail
    {
        public DateTime ReceivedAt { get; set; }
        public string ClientEndPoint { get; set; }
        public string From { get; set; }
        public List<string> Recipients { get; set; }
        public string RawContent { get; set; }
        public string Subject { get; set; }

        public ReceivedEmail()
        {
            // Starts empty rather than null, so recipients can be added without a check.
            this.Recipients = new List<string>();
        }
    }
}
