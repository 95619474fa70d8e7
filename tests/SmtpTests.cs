/*
 * Tests SmtpClientEngine.SendTestEmailAsync against MockSmtpServer and against raw TcpListener
 * fakes, and tests MockSmtpServer against a hand-written client. Each test uses a free loopback
 * port and stops its listener or mock in finally. Failures such as cancellation, timeouts, refused
 * connections, a missing STARTTLS capability or no recipient are expected in the returned result,
 * not as exceptions. Waits are bounded by Task.WhenAny against a 5 s delay, so a hang fails the
 * test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SimpleTroubleshooter.Tests
{
    public class SmtpTests
    {
        /// <summary>
        /// Sets up a plain, unauthenticated send to a loopback port; each test changes single
        /// fields on the returned object.
        /// </summary>
        static SmtpParameters ToMock(int port)
        {
            return new SmtpParameters
            {
                ServerHost = "127.0.0.1", ServerPort = port, SecurityMode = SmtpSecurityMode.None, TimeoutSeconds = 10,
                AuthType = SmtpAuthType.None, FromAddress = "test@local.test", ToAddresses = "receiver@local.test",
                Subject = "Mock test", Body = "Hello mock"
            };
        }

        [Fact]
        public async Task EngineDeliversToMockServer()
        {
            int port = TestPorts.Free();
            var mock = new MockSmtpServer();
            var received = new TaskCompletionSource<ReceivedEmail>();
            mock.EmailReceived += email => received.TrySetResult(email);
            mock.Start(port);
            // These six bytes encode to the base64 text AQID+vv8 with no padding, so the string
            // searched for below is fixed.
            byte[] attachment = { 1, 2, 3, 250, 251, 252 };
            string attachmentPath = Path.GetTempFileName();
            File.WriteAllBytes(attachmentPath, attachment);
            try
            {
                var p = ToMock(port);
                // Covers LOGIN authentication, Cc and Bcc recipients, a custom header and an
                // attachment in one send.
                p.AuthType = SmtpAuthType.Login; p.Username = "user"; p.Password = "secret";
                p.CcAddresses = "cc@local.test"; p.BccAddresses = "bcc@local.test";
                p.CustomHeaders.Add(new KeyValuePair<string, string>("X-Test-Header", "42"));
                p.AttachmentFilePaths.Add(attachmentPath);

                var result = await new SmtpClientEngine().SendTestEmailAsync(p, CancellationToken.None);

                Assert.True(result.Success, result.Message);
                Assert.StartsWith("220 ", result.ServerBanner);
                Assert.Contains("SimpleTroubleshooter Mock Server", result.ServerBanner);
                // WhenAny returns whichever task finished first, so Same fails if EmailReceived
                // has not fired within 5 s.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
                var email = await received.Task;
                Assert.Equal("test@local.test", email.From);
                // Bcc addresses must appear among the envelope recipients, after To and Cc in that
                // order.
                Assert.Equal(new[] { "receiver@local.test", "cc@local.test", "bcc@local.test" }, email.Recipients);
                Assert.Equal("Mock test", email.Subject);
                // The header block ends at the first empty CRLF line. headerEnd + 2 keeps the CRLF
                // of the last header, so the match also checks that line's ending.
                int headerEnd = email.RawContent.IndexOf("\r\n\r\n");
                Assert.True(headerEnd > 0, "no CRLF blank line between header and body");
                Assert.Contains("X-Test-Header: 42\r\n", email.RawContent.Substring(0, headerEnd + 2));
                Assert.Contains(Convert.ToBase64String(attachment), email.RawContent);
            }
            finally
            {
                mock.Stop();
                File.Delete(attachmentPath);
            }
        }

        [Fact]
        public async Task EngineEndsEveryLineWithCrLf()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string attachmentPath = Path.GetTempFileName();
            File.WriteAllBytes(attachmentPath, new byte[100]);
            // The fake server replies to each line it receives and goes quiet after a 354 until
            // the lone dot. It returns the whole transcript once the client closes.
            var session = Task.Run(() =>
            {
                // Answers line by line as a server that splits on LF would, and keeps every byte it received
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var raw = new StringBuilder();
                    var line = new StringBuilder();
                    bool data = false;
                    string answer = "220 strict";
                    int b;
                    do
                    {
                        if (answer != null)
                        {
                            byte[] reply = Encoding.ASCII.GetBytes(answer + "\r\n");
                            stream.Write(reply, 0, reply.Length);
                            data = answer.StartsWith("354");
                        }
                        line.Clear();
                        while ((b = stream.ReadByte()) >= 0 && b != '\n')
                            line.Append((char)b);
                        // Each line is stored with any CR it carried plus a bare LF, so a CR the
                        // client left out shows as a lone LF. After EOF, one extra LF is added for
                        // the empty final read.
                        raw.Append(line).Append('\n');
                        string text = line.ToString().TrimEnd('\r');
                        // For example, EHLO gets 250 ok and DATA gets 354 go. Message lines get no
                        // reply, the dot gets 250 queued, and commands after it, such as QUIT, get
                        // 250 ok again.
                        answer = data ? (text == "." ? "250 queued" : null) : text == "DATA" ? "354 go" : "250 ok";
                    } while (b >= 0);
                    return raw.ToString();
                }
            });
            try
            {
                var p = ToMock(((IPEndPoint)listener.LocalEndpoint).Port);
                // The LF in the body must go out as CRLF, and the dot-led line must be doubled to
                // ..second so it is not read as end of data; the attachment adds encoded lines to
                // the same check.
                p.Body = "first\n.second";
                p.AttachmentFilePaths.Add(attachmentPath);

                var result = await new SmtpClientEngine().SendTestEmailAsync(p, CancellationToken.None);

                Assert.True(result.Success, result.Message);
                string sent = await session;
                Assert.Contains("\r\n..second\r\n", sent);
                Assert.Contains("\r\n.\r\n", sent);
                // Every LF must follow a CR; TrimEnd removes the LF the fake added after EOF.
                Assert.DoesNotMatch("[^\r]\n", sent.TrimEnd('\n'));
            }
            finally
            {
                listener.Stop();
                File.Delete(attachmentPath);
            }
        }

        [Fact]
        public async Task CancelEndsSendWaitingForSilentServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var cts = new CancellationTokenSource();
                var engine = new SmtpClientEngine();
                // The listener never accepts or replies, so the engine waits for a banner. The
                // first [TCP] transcript line schedules cancellation 200 ms later, during that
                // wait.
                engine.TranscriptLine += (type, text) => { if (text.StartsWith("[TCP]")) cts.CancelAfter(200); };
                var send = engine.SendTestEmailAsync(ToMock(((IPEndPoint)listener.LocalEndpoint).Port), cts.Token);
                Assert.Same(send, await Task.WhenAny(send, Task.Delay(5000)));
                var result = await send;
                Assert.False(result.Success);
                // The engine must report the cancellation through the result, carrying the
                // standard OperationCanceledException message.
                Assert.Equal(new OperationCanceledException(cts.Token).Message, result.Message);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task SilentServerFailsAfterTimeout()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // A plain connection stalls waiting for the banner and an SslTls one stalls in the
                // handshake. A 1 s timeout must end both inside the 5 s limit.
                foreach (var mode in new[] { SmtpSecurityMode.None, SmtpSecurityMode.SslTls })
                {
                    var p = ToMock(((IPEndPoint)listener.LocalEndpoint).Port);
                    p.SecurityMode = mode;
                    p.TimeoutSeconds = 1;
                    var send = new SmtpClientEngine().SendTestEmailAsync(p, CancellationToken.None);
                    Assert.Same(send, await Task.WhenAny(send, Task.Delay(5000)));
                    Assert.False((await send).Success);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task MockParsesEachMessageOfOneConnectionApart()
        {
            int port = TestPorts.Free();
            var mock = new MockSmtpServer();
            var received = new List<ReceivedEmail>();
            // The list is locked because the mock may raise the event from another thread.
            mock.EmailReceived += email => { lock (received) received.Add(email); };
            mock.Start(port);
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    // Speaks SMTP directly, without EHLO, and reads one reply line per command to
                    // keep client and mock in step.
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    reader.ReadLine();
                    foreach (string to in new[] { "first@local.test", "second@local.test" })
                    {
                        // The SIZE parameter must not end up in From. The last item writes
                        // headers, body and the terminating dot in one write, and both messages go
                        // over one connection.
                        foreach (string command in new[] { "MAIL FROM:<a@local.test> SIZE=40", "RCPT TO:<" + to + ">", "DATA", "Subject: " + to + "\r\n\r\nbody\r\n." })
                        {
                            writer.WriteLine(command);
                            reader.ReadLine();
                        }
                    }
                    writer.WriteLine("QUIT");
                    reader.ReadLine();
                }
                // Two transactions on one connection must give two separate emails, each with only
                // its own recipient and subject.
                Assert.Equal(2, received.Count);
                Assert.Equal("a@local.test", received[0].From);
                Assert.Equal(new[] { "first@local.test" }, received[0].Recipients);
                Assert.Equal("first@local.test", received[0].Subject);
                Assert.Equal(new[] { "second@local.test" }, received[1].Recipients);
            }
            finally
            {
                mock.Stop();
            }
        }

        [Fact]
        public async Task FailuresEndInResultWithEngineMessage()
        {
            int port = TestPorts.Free();
            var mock = new MockSmtpServer();
            mock.Start(port);
            var engine = new SmtpClientEngine();
            try
            {
                var startTls = ToMock(port);
                startTls.SecurityMode = SmtpSecurityMode.StartTls;
                var result = await engine.SendTestEmailAsync(startTls, CancellationToken.None);
                Assert.False(result.Success);
                // The mock's EHLO reply lacks STARTTLS, so the engine must stop with exactly this
                // message.
                Assert.Equal("Server does not advertise STARTTLS capability in EHLO response.", result.Message);

                var noRecipient = ToMock(port);
                // Only separators and spaces, so splitting must leave no recipient.
                noRecipient.ToAddresses = " ; , ";
                result = await engine.SendTestEmailAsync(noRecipient, CancellationToken.None);
                Assert.False(result.Success);
                Assert.Equal("No valid recipient email address specified.", result.Message);
            }
            finally
            {
                mock.Stop();
            }

            // After Stop the port refuses connections, and the same engine instance must still
            // return a failed result with a message.
            var closed = await engine.SendTestEmailAsync(ToMock(port), CancellationToken.None);
            Assert.False(closed.Success);
            Assert.False(string.IsNullOrEmpty(closed.Message));
        }
    }
}
