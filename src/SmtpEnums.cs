/*
 * Option sets for transcript line kinds, SMTP connection security and SMTP authentication.
 */
namespace SimpleTroubleshooter
{
    public enum TranscriptType { Info, Sent, Received, Tls, Success, Error }
    public enum SmtpSecurityMode { Auto, None, StartTls, SslTls }
    public enum SmtpAuthType { Auto, None, Login, Plain }
}
