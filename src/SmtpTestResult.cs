/*
 * Records the outcome of one SMTP test: pass or fail with a message, timings in milliseconds for
 * each phase and in total, the server greeting, the advertised capabilities, and the negotiated
 * TLS protocol and cipher.
 */
using System.Collections.Generic;

namespace SimpleTroubleshooter
{
    public class SmtpTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public long ConnectTimeMs { get; set; }
        public long TlsHandshakeTimeMs { get; set; }
        public long AuthTimeMs { get; set; }
        public long SendTimeMs { get; set; }
        public long TotalTimeMs { get; set; }

        public string ServerBanner { get; set; }
        public List<string> SupportedCapabilities { get; set; }
        public string TlsProtocol { get; set; }
        public string TlsCipher { get; set; }
    }
}
