using System.Net.Sockets;
using System.Net.Security;
using System.Net.Mail;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace SimpleTroubleshooter
{
    public enum TranscriptType { Info, Sent, Received, Tls, Success, Error }
    public enum SmtpSecurityMode { Auto, None, StartTls, SslTls }
    public enum SmtpAuthType { Auto, None, Login, Plain }
}
