/*
 * Sends one test email over a raw TcpClient, timing each phase into an SmtpTestResult and
 * reporting each step through the TranscriptLine event. SendTestEmailAsync runs the session in a
 * fixed order: TCP connect, optional implicit TLS, greeting, EHLO or HELO, optional STARTTLS with
 * a second EHLO, optional AUTH, MAIL FROM, RCPT TO per recipient, DATA, then QUIT. Every command
 * goes through SendCommandAndReadResponseAsync, which logs it (masking credentials) and reads the
 * reply with ReadResponseAsync, which collects multi-line replies. Failures are raised as
 * exceptions and turned into a failed result by the outer catch, so the method returns a result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleTroubleshooter
{
    public class SmtpClientEngine
    {
        /// <summary>
        /// Raised once for each transcript entry, from whatever thread the session's async
        /// continuation is running on, so UI subscribers must marshal the call themselves.
        /// </summary>
        public event Action<TranscriptType, string> TranscriptLine;

        /// <summary>
        /// Forwards one entry to the subscribers and does nothing when there are none.
        /// </summary>
        private void Log(TranscriptType type, string text)
        {
            if (TranscriptLine != null)
            {
                TranscriptLine(type, text);
            }
        }

        public async Task<SmtpTestResult> SendTestEmailAsync(SmtpParameters parameters, CancellationToken cancellationToken)
        {
            // Fields are filled in as each phase completes, so a failed run keeps the timings of
            // the phases it finished and defaults for the rest.
            var result = new SmtpTestResult();
            // Stopped in both the success path and the catch block, so TotalTimeMs is set whether
            // or not the send succeeds.
            var overallStopwatch = Stopwatch.StartNew();

            // Declared outside the try so the finally block can dispose whatever was created
            // before a failure.
            TcpClient tcpClient = null;
            Stream stream = null;
            StreamReader reader = null;
            StreamWriter writer = null;

            try
            {
                var effectiveSecurity = parameters.SecurityMode;
                // Auto picks the mode from the port: 465 becomes implicit SslTls, 587 becomes
                // StartTls, and any other port, such as 25, runs unencrypted.
                if (effectiveSecurity == SmtpSecurityMode.Auto)
                {
                    if (parameters.ServerPort == 465)
                        effectiveSecurity = SmtpSecurityMode.SslTls;
                    else if (parameters.ServerPort == 587)
                        effectiveSecurity = SmtpSecurityMode.StartTls;
                    else
                        effectiveSecurity = SmtpSecurityMode.None;
                }

                Log(TranscriptType.Info, string.Format("[INIT] Connecting to {0}:{1} (Security: {2}, Timeout: {3}s)...",
                    parameters.ServerHost, parameters.ServerPort, effectiveSecurity, parameters.TimeoutSeconds));

                var connectStopwatch = Stopwatch.StartNew();
                tcpClient = new TcpClient();
                // Converted to milliseconds, so 30 seconds becomes 30000. ReadResponseAsync later
                // reads this value back through BaseStream.ReadTimeout as its reply deadline.
                tcpClient.ReceiveTimeout = parameters.TimeoutSeconds * 1000;
                tcpClient.SendTimeout = parameters.TimeoutSeconds * 1000;

                var connectTask = tcpClient.ConnectAsync(parameters.ServerHost, parameters.ServerPort);
                // The delay also ends when the token is cancelled, so a cancellation during
                // connect returns timeoutTask and is reported as this timeout.
                var timeoutTask = Task.Delay(parameters.TimeoutSeconds * 1000, cancellationToken);

                var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException(string.Format("Connection to {0}:{1} timed out after {2} seconds.",
                        parameters.ServerHost, parameters.ServerPort, parameters.TimeoutSeconds));
                }
                // Awaiting the finished task rethrows connection errors such as a refused
                // connection or an unresolved host.
                await connectTask;

                connectStopwatch.Stop();
                result.ConnectTimeMs = connectStopwatch.ElapsedMilliseconds;
                Log(TranscriptType.Info, string.Format("[TCP] Connected to {0} in {1} ms", tcpClient.Client.RemoteEndPoint, result.ConnectTimeMs));

                stream = tcpClient.GetStream();

                // Implicit TLS is negotiated before any SMTP bytes are exchanged, so even the
                // server greeting arrives encrypted.
                if (effectiveSecurity == SmtpSecurityMode.SslTls)
                {
                    var tlsStopwatch = Stopwatch.StartNew();
                    Log(TranscriptType.Tls, "[TLS] Initiating implicit SSL/TLS handshake...");

                    // With IgnoreCertificateErrors set, any certificate is accepted and its errors
                    // are only logged. Otherwise only a certificate with no policy errors passes,
                    // and a rejection makes the handshake throw into the outer catch. Passing
                    // false for leaveInnerStreamOpen means disposing the SslStream also closes the
                    // network stream.
                    var sslStream = new SslStream(stream, false,
                        (sender, cert, chain, errors) =>
                        {
                            if (parameters.IgnoreCertificateErrors)
                            {
                                if (errors != SslPolicyErrors.None)
                                    Log(TranscriptType.Tls, string.Format("[TLS] Ignored certificate errors: {0}", errors));
                                return true;
                            }
                            return errors == SslPolicyErrors.None;
                        });

                    await AuthenticateAsClientAsync(sslStream, parameters, cancellationToken);
                    tlsStopwatch.Stop();
                    result.TlsHandshakeTimeMs = tlsStopwatch.ElapsedMilliseconds;
                    result.TlsProtocol = sslStream.SslProtocol.ToString();
                    // Gives a value such as "Aes256 (256-bit)".
                    result.TlsCipher = string.Format("{0} ({1}-bit)", sslStream.CipherAlgorithm, sslStream.CipherStrength);
                    Log(TranscriptType.Tls, string.Format("[TLS] SSL/TLS established in {0} ms: Protocol={1}, Cipher={2}",
                        result.TlsHandshakeTimeMs, result.TlsProtocol, result.TlsCipher));

                    // The stream is swapped before the reader and writer are built, so all later
                    // SMTP traffic goes through TLS.
                    stream = sslStream;
                }

                reader = new StreamReader(stream, Encoding.UTF8);
                // The encoding writes no byte-order mark, so no stray bytes precede the first
                // command. CRLF line endings and AutoFlush make every WriteLine a complete SMTP
                // line sent at once.
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };

                // In SMTP the server speaks first, so the greeting is read before anything is
                // sent.
                string greeting = await ReadResponseAsync(reader, cancellationToken);
                result.ServerBanner = greeting.Trim();
                // Only the reply code prefix is checked, so a multi-line greeting whose first line
                // starts with "220-" also passes.
                if (!greeting.StartsWith("220"))
                {
                    throw new Exception("Unexpected server greeting: " + greeting);
                }

                // The local machine name, lowercased, is the identity sent in EHLO and HELO.
                string ehloHost = Environment.MachineName.ToLowerInvariant();
                string ehloResponse = await SendCommandAndReadResponseAsync(writer, reader, "EHLO " + ehloHost, cancellationToken);
                // HELO is tried only when EHLO is refused. Its reply usually lists no extensions,
                // so STARTTLS and AUTH detection then find nothing.
                if (!ehloResponse.StartsWith("250"))
                {
                    ehloResponse = await SendCommandAndReadResponseAsync(writer, reader, "HELO " + ehloHost, cancellationToken);
                    if (!ehloResponse.StartsWith("250"))
                        throw new Exception("EHLO/HELO failed: " + ehloResponse);
                }

                var capabilities = ParseCapabilities(ehloResponse);
                result.SupportedCapabilities = capabilities;

                // This is a case-insensitive prefix match against the parsed capability lines.
                bool serverAdvertisesStartTls = capabilities.Exists(c => c.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase));

                if (effectiveSecurity == SmtpSecurityMode.StartTls)
                {
                    // STARTTLS fails here, before the command is sent, when the server did not
                    // advertise it.
                    if (!serverAdvertisesStartTls)
                    {
                        throw new Exception("Server does not advertise STARTTLS capability in EHLO response.");
                    }

                    string startTlsResponse = await SendCommandAndReadResponseAsync(writer, reader, "STARTTLS", cancellationToken);
                    // 220 means the server is ready to start the TLS handshake on the same socket.
                    if (!startTlsResponse.StartsWith("220"))
                    {
                        throw new Exception("STARTTLS negotiation rejected: " + startTlsResponse);
                    }

                    var tlsStopwatch = Stopwatch.StartNew();
                    Log(TranscriptType.Tls, "[TLS] Upgrading connection to TLS...");

                    // The new SslStream wraps the plain stream. The old reader and writer are
                    // replaced rather than disposed, because disposing them would close the socket
                    // underneath.
                    var sslStream = new SslStream(stream, false,
                        (sender, cert, chain, errors) =>
                        {
                            if (parameters.IgnoreCertificateErrors)
                            {
                                if (errors != SslPolicyErrors.None)
                                    Log(TranscriptType.Tls, string.Format("[TLS] Ignored certificate errors: {0}", errors));
                                return true;
                            }
                            return errors == SslPolicyErrors.None;
                        });

                    await AuthenticateAsClientAsync(sslStream, parameters, cancellationToken);
                    tlsStopwatch.Stop();
                    result.TlsHandshakeTimeMs = tlsStopwatch.ElapsedMilliseconds;
                    result.TlsProtocol = sslStream.SslProtocol.ToString();
                    result.TlsCipher = string.Format("{0} ({1}-bit)", sslStream.CipherAlgorithm, sslStream.CipherStrength);
                    Log(TranscriptType.Tls, string.Format("[TLS] STARTTLS upgrade successful in {0} ms: Protocol={1}, Cipher={2}",
                        result.TlsHandshakeTimeMs, result.TlsProtocol, result.TlsCipher));

                    stream = sslStream;
                    reader = new StreamReader(stream, Encoding.UTF8);
                    writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };

                    // The session restarts after the TLS upgrade, so EHLO is sent again and the
                    // capability list is replaced. This can expose AUTH methods that are offered
                    // only over TLS.
                    string retryEhloResponse = await SendCommandAndReadResponseAsync(writer, reader, "EHLO " + ehloHost, cancellationToken);
                    if (!retryEhloResponse.StartsWith("250"))
                        throw new Exception("Post-TLS EHLO failed: " + retryEhloResponse);

                    capabilities = ParseCapabilities(retryEhloResponse);
                    result.SupportedCapabilities = capabilities;
                }

                // AUTH runs only when an auth type is chosen and a username is given, so a blank
                // username skips it even when Login is selected.
                bool authRequired = parameters.AuthType != SmtpAuthType.None && !string.IsNullOrEmpty(parameters.Username);
                if (authRequired)
                {
                    var authStopwatch = Stopwatch.StartNew();
                    Log(TranscriptType.Info, string.Format("[AUTH] Authenticating as user '{0}'...", parameters.Username));

                    // Takes the first line starting with "AUTH " or "AUTH=". For "AUTH PLAIN
                    // LOGIN", both flags below become true.
                    string authCap = capabilities.Find(c => c.StartsWith("AUTH ", StringComparison.OrdinalIgnoreCase) || c.StartsWith("AUTH=", StringComparison.OrdinalIgnoreCase));
                    bool supportsLogin = authCap != null && authCap.IndexOf("LOGIN", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool supportsPlain = authCap != null && authCap.IndexOf("PLAIN", StringComparison.OrdinalIgnoreCase) >= 0;

                    SmtpAuthType effectiveAuthType = parameters.AuthType;
                    // Auto prefers LOGIN, then PLAIN, and falls back to LOGIN when no AUTH line
                    // lists either one.
                    if (effectiveAuthType == SmtpAuthType.Auto)
                    {
                        if (supportsLogin) effectiveAuthType = SmtpAuthType.Login;
                        else if (supportsPlain) effectiveAuthType = SmtpAuthType.Plain;
                        else effectiveAuthType = SmtpAuthType.Login;
                    }

                    // LOGIN takes three exchanges: "AUTH LOGIN" must return 334, the base64
                    // username must return 334, and the base64 password must return 235.
                    if (effectiveAuthType == SmtpAuthType.Login)
                    {
                        string loginResponse = await SendCommandAndReadResponseAsync(writer, reader, "AUTH LOGIN", cancellationToken);
                        if (!loginResponse.StartsWith("334"))
                            throw new Exception("AUTH LOGIN rejected: " + loginResponse);

                        // For example, the username "user" is sent as "dXNlcg==".
                        string userB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Username));
                        // maskLog hides the credential in the transcript, but the server's 334
                        // prompts are still logged as received lines.
                        string userResponse = await SendCommandAndReadResponseAsync(writer, reader, userB64, cancellationToken, true);
                        if (!userResponse.StartsWith("334"))
                            throw new Exception("Username challenge failed: " + userResponse);

                        // A null password is sent as an empty string, which encodes to an empty
                        // line.
                        string passB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Password ?? ""));
                        string passResponse = await SendCommandAndReadResponseAsync(writer, reader, passB64, cancellationToken, true);
                        if (!passResponse.StartsWith("235"))
                            throw new Exception("Authentication failed: " + passResponse);
                    }
                    else if (effectiveAuthType == SmtpAuthType.Plain)
                    {
                        // PLAIN packs an empty authorization identity, NUL, username, NUL and
                        // password into one base64 argument. For example, username "u" and
                        // password "p" give the 4 bytes 00 75 00 70, which encode to "AHUAcA==".
                        byte[] plainBytes = Encoding.UTF8.GetBytes("\0" + parameters.Username + "\0" + (parameters.Password ?? ""));
                        string plainB64 = Convert.ToBase64String(plainBytes);
                        string authPlainResponse = await SendCommandAndReadResponseAsync(writer, reader, "AUTH PLAIN " + plainB64, cancellationToken, true);
                        if (!authPlainResponse.StartsWith("235"))
                            throw new Exception("AUTH PLAIN failed: " + authPlainResponse);
                    }

                    authStopwatch.Stop();
                    result.AuthTimeMs = authStopwatch.ElapsedMilliseconds;
                    Log(TranscriptType.Success, string.Format("[AUTH] Authentication successful in {0} ms!", result.AuthTimeMs));
                }

                // The trimmed address is wrapped in angle brackets as given; display-name syntax
                // is not parsed here.
                string fromAddress = parameters.FromAddress.Trim();
                string mailFromResponse = await SendCommandAndReadResponseAsync(writer, reader, "MAIL FROM:<" + fromAddress + ">", cancellationToken);
                if (!mailFromResponse.StartsWith("250"))
                    throw new Exception("MAIL FROM rejected: " + mailFromResponse);

                // To, Cc and Bcc are merged into one envelope list. Bcc addresses appear only
                // here, because BuildMimeMessage writes no Bcc header.
                var recipients = ParseEmailAddresses(parameters.ToAddresses);
                var ccRecipients = ParseEmailAddresses(parameters.CcAddresses);
                var bccRecipients = ParseEmailAddresses(parameters.BccAddresses);

                // Duplicates are not removed, so an address listed in both To and Cc gets two RCPT
                // TO commands.
                recipients.AddRange(ccRecipients);
                recipients.AddRange(bccRecipients);

                if (recipients.Count == 0)
                    throw new Exception("No valid recipient email address specified.");

                foreach (string rcpt in recipients)
                {
                    string rcptResponse = await SendCommandAndReadResponseAsync(writer, reader, "RCPT TO:<" + rcpt + ">", cancellationToken);
                    // 251 (the server will forward to a non-local user) is accepted as success,
                    // just like 250.
                    if (!rcptResponse.StartsWith("250") && !rcptResponse.StartsWith("251"))
                        throw new Exception(string.Format("RCPT TO <{0}> rejected: {1}", rcpt, rcptResponse));
                }

                string dataResponse = await SendCommandAndReadResponseAsync(writer, reader, "DATA", cancellationToken);
                // 354 means the server is waiting for the message content.
                if (!dataResponse.StartsWith("354"))
                    throw new Exception("DATA command rejected: " + dataResponse);

                var dataStopwatch = Stopwatch.StartNew();
                Log(TranscriptType.Info, "[DATA] Transmitting message headers and body...");
                // The message, including attachment reads, is built only after DATA is accepted.
                string mimeMessage = BuildMimeMessage(parameters);
                await writer.WriteAsync(mimeMessage);
                // This writes CRLF "." CRLF, the end-of-data marker. The built message already
                // ends in CRLF, so the marker follows an empty line.
                await writer.WriteLineAsync("\r\n.");
                await writer.FlushAsync();

                // The final reply is read directly because the terminator is not sent through
                // SendCommandAndReadResponseAsync. SendTimeMs covers the write and the wait for
                // this reply.
                string finishResponse = await ReadResponseAsync(reader, cancellationToken);
                dataStopwatch.Stop();
                result.SendTimeMs = dataStopwatch.ElapsedMilliseconds;
                if (!finishResponse.StartsWith("250"))
                    throw new Exception("Message transmission rejected: " + finishResponse);

                Log(TranscriptType.Success, string.Format("[DATA] Message accepted by server! Response: {0} ({1} ms)", finishResponse.Trim(), result.SendTimeMs));

                // Errors during QUIT are ignored because the server has already accepted the
                // message.
                try
                {
                    await SendCommandAndReadResponseAsync(writer, reader, "QUIT", cancellationToken);
                }
                catch { }

                overallStopwatch.Stop();
                result.TotalTimeMs = overallStopwatch.ElapsedMilliseconds;
                result.Success = true;
                result.Message = string.Format("Email sent successfully in {0} ms!", result.TotalTimeMs);
                Log(TranscriptType.Success, string.Format("[SUCCESS] {0}", result.Message));
            }
            catch (Exception ex)
            {
                // Every exception lands here, including OperationCanceledException and TLS
                // authentication errors, and its message becomes the result message.
                overallStopwatch.Stop();
                result.TotalTimeMs = overallStopwatch.ElapsedMilliseconds;
                result.Success = false;
                result.Message = ex.Message;
                Log(TranscriptType.Error, string.Format("[ERROR] {0}", ex.Message));
            }
            finally
            {
                // Disposal runs from the outermost wrapper to the socket, and each step has its
                // own guard so one failure does not skip the rest. Disposing the same underlying
                // stream more than once is allowed for streams.
                if (writer != null) { try { writer.Dispose(); } catch { } }
                if (reader != null) { try { reader.Dispose(); } catch { } }
                if (stream != null) { try { stream.Dispose(); } catch { } }
                if (tcpClient != null) { try { tcpClient.Close(); } catch { } }
            }

            return result;
        }

        /// <summary>
        /// ServerHost is used as the TLS target name for certificate name checks. The handshake
        /// races a delay of TimeoutSeconds, and a cancelled token also ends the delay, so
        /// cancellation here also surfaces as this TimeoutException.
        /// </summary>
        private static async Task AuthenticateAsClientAsync(SslStream sslStream, SmtpParameters parameters, CancellationToken token)
        {
            var handshakeTask = sslStream.AuthenticateAsClientAsync(parameters.ServerHost);
            if (await Task.WhenAny(handshakeTask, Task.Delay(parameters.TimeoutSeconds * 1000, token)) != handshakeTask)
                throw new TimeoutException(string.Format("TLS handshake timed out after {0} seconds.", parameters.TimeoutSeconds));
            // Rethrows handshake failures, including a certificate rejected by the validation
            // callback.
            await handshakeTask;
        }

        /// <summary>
        /// Writes one command line ending in CRLF, flushes it, and returns the whole reply. When
        /// maskLog is true, a fixed placeholder is logged instead of the command.
        /// </summary>
        private async Task<string> SendCommandAndReadResponseAsync(StreamWriter writer, StreamReader reader, string command, CancellationToken token, bool maskLog = false)
        {
            if (maskLog)
            {
                Log(TranscriptType.Sent, "--> [CREDENTIALS / PROTECTED DATA]");
            }
            else
            {
                Log(TranscriptType.Sent, "--> " + command);
            }
            await writer.WriteLineAsync(command);
            await writer.FlushAsync();
            return await ReadResponseAsync(reader, token);
        }

        /// <summary>
        /// Reads one or more lines of an SMTP response. Handles multi-line responses 
        /// where the 4th character indicates continuation (e.g. "250-Line" vs "250 Line").
        /// </summary>
        private async Task<string> ReadResponseAsync(StreamReader reader, CancellationToken token)
        {
            // Accumulates every line of the reply, so callers test only the code at the start of
            // the string.
            var sb = new StringBuilder();
            string line;
            // One timer covers the whole reply, not each line. For example, with a 30000 ms read
            // timeout, a slow multi-line reply has 30 seconds in total.
            var cancelTask = Task.Delay(reader.BaseStream.ReadTimeout, token);
            while (true)
            {
                var readTask = reader.ReadLineAsync();
                await Task.WhenAny(readTask, cancelTask);
                // Cancellation is checked before the timeout, so a cancelled token throws
                // OperationCanceledException rather than TimeoutException.
                token.ThrowIfCancellationRequested();
                // If the read is still pending, the timer must have fired, and the timeout is
                // reported in whole seconds.
                if (!readTask.IsCompleted)
                    throw new TimeoutException(string.Format("No reply from the server within {0} seconds.", reader.BaseStream.ReadTimeout / 1000));
                // A null line means the server closed the connection. Lines already collected are
                // returned, and an empty reply fails below.
                if ((line = await readTask) == null)
                    break;

                // AppendLine uses the platform newline, which is harmless because callers only
                // test reply prefixes. For "250-host", "250-SIZE 1000", "250 OK", the loop stops
                // after the third line.
                sb.AppendLine(line);
                Log(TranscriptType.Received, "<-- " + line);

                // End of response if line length >= 4 and 4th character is a space
                // Codes: 250-... (continuing), 250 ... (end)
                if (line.Length >= 4 && line[3] == ' ')
                    break;

                // Codes without dash (3-char format)
                if (line.Length == 3 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]))
                    break;
            }

            if (sb.Length == 0)
            {
                throw new IOException("Server closed connection unexpectedly (EOF).");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes the first four characters of each reply line (the code and the separator) and
        /// trims the rest. For example, "250-AUTH PLAIN LOGIN" becomes "AUTH PLAIN LOGIN". The
        /// server's greeting text on the first line is added as an entry too, and lines of four
        /// characters or fewer are skipped.
        /// </summary>
        private List<string> ParseCapabilities(string ehloResponse)
        {
            var capabilities = new List<string>();
            using (var sr = new StringReader(ehloResponse))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length > 4)
                    {
                        capabilities.Add(line.Substring(4).Trim());
                    }
                }
            }
            return capabilities;
        }

        public static List<string> ParseEmailAddresses(string input)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(input))
                return list;

            string[] parts = input.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string clean = part.Trim();
                int ltIndex = clean.IndexOf('<');
                int gtIndex = clean.IndexOf('>');
                if (ltIndex >= 0 && gtIndex > ltIndex)
                {
                    clean = clean.Substring(ltIndex + 1, gtIndex - ltIndex - 1).Trim();
                }
                if (!string.IsNullOrEmpty(clean))
                    list.Add(clean);
            }
            return list;
        }

        /// <summary>
        /// Builds the headers and body as one CRLF-delimited string, written after DATA. To and Cc
        /// headers repeat the raw input text, and Bcc is never written.
        /// </summary>
        private string BuildMimeMessage(SmtpParameters parameters)
        {
            var sb = new StringBuilder();

            // Standard MIME headers
            sb.AppendFormat("Date: {0}\r\n", DateTime.UtcNow.ToString("r"));
            // Double quotes are removed from the display name so it cannot break out of the quoted
            // string.
            if (!string.IsNullOrWhiteSpace(parameters.FromDisplayName))
                sb.AppendFormat("From: \"{0}\" <{1}>\r\n", parameters.FromDisplayName.Replace("\"", ""), parameters.FromAddress);
            else
                sb.AppendFormat("From: <{0}>\r\n", parameters.FromAddress);

            sb.AppendFormat("To: {0}\r\n", parameters.ToAddresses);
            if (!string.IsNullOrWhiteSpace(parameters.CcAddresses))
                sb.AppendFormat("Cc: {0}\r\n", parameters.CcAddresses);

            sb.AppendFormat("Subject: {0}\r\n", parameters.Subject ?? "(No Subject)");
            // The Message-ID combines 32 hex digits from a new GUID with the lowercased machine
            // name.
            sb.AppendFormat("Message-ID: <{0}@{1}>\r\n", Guid.NewGuid().ToString("N"), Environment.MachineName.ToLowerInvariant());
            sb.Append("X-Mailer: SimpleTroubleshooter-SmtpClient/1.0\r\n");

            if (parameters.CustomHeaders != null)
            {
                foreach (var header in parameters.CustomHeaders)
                {
                    // A custom header is written only when both its key and value are non-blank,
                    // and both are trimmed.
                    if (!string.IsNullOrWhiteSpace(header.Key) && !string.IsNullOrWhiteSpace(header.Value))
                        sb.AppendFormat("{0}: {1}\r\n", header.Key.Trim(), header.Value.Trim());
                }
            }

            bool hasAttachments = parameters.AttachmentFilePaths != null && parameters.AttachmentFilePaths.Count > 0;
            string body = parameters.Body ?? "";

            if (!hasAttachments)
            {
                string contentType = parameters.IsHtml ? "text/html; charset=utf-8" : "text/plain; charset=utf-8";
                sb.AppendFormat("Content-Type: {0}\r\n", contentType);
                sb.Append("Content-Transfer-Encoding: 8bit\r\n");
                sb.Append("\r\n");
                sb.Append(PerformDotStuffing(body));
            }
            else
            {
                // A new GUID in the boundary keeps it from matching any line in the body or the
                // encoded attachments.
                string boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
                sb.Append("MIME-Version: 1.0\r\n");
                sb.AppendFormat("Content-Type: multipart/mixed; boundary=\"{0}\"\r\n", boundary);
                sb.Append("\r\n");

                // Part 1: Body
                sb.AppendFormat("--{0}\r\n", boundary);
                sb.AppendFormat("Content-Type: {0}\r\n", parameters.IsHtml ? "text/html; charset=utf-8" : "text/plain; charset=utf-8");
                sb.Append("Content-Transfer-Encoding: 8bit\r\n");
                sb.Append("\r\n");
                sb.Append(PerformDotStuffing(body));
                // Ends the body part before the next boundary line. Since dot stuffing already
                // ends the body with CRLF, a blank line comes first.
                sb.Append("\r\n");

                // Part 2..n: Attachments
                foreach (string path in parameters.AttachmentFilePaths)
                {
                    // Paths that do not exist are skipped without an error, so such a file is left
                    // out of the message.
                    if (File.Exists(path))
                    {
                        var fileInfo = new FileInfo(path);
                        sb.AppendFormat("--{0}\r\n", boundary);
                        // Only the file name, without its directory, is sent as the attachment
                        // name.
                        sb.AppendFormat("Content-Type: application/octet-stream; name=\"{0}\"\r\n", fileInfo.Name);
                        sb.AppendFormat("Content-Disposition: attachment; filename=\"{0}\"\r\n", fileInfo.Name);
                        sb.Append("Content-Transfer-Encoding: base64\r\n");
                        sb.Append("\r\n");

                        // The whole file is read into memory, and base64 grows it by about four
                        // thirds. For example, a 3000-byte file becomes 4000 characters, written
                        // as 52 lines of 76 characters and one line of 48.
                        byte[] fileBytes = File.ReadAllBytes(path);
                        string base64 = Convert.ToBase64String(fileBytes);
                        // Wrap Base64 at 76 chars
                        for (int i = 0; i < base64.Length; i += 76)
                        {
                            int len = Math.Min(76, base64.Length - i);
                            sb.Append(base64.Substring(i, len)).Append("\r\n");
                        }
                    }
                }

                // The closing boundary has a trailing "--", which marks the end of the multipart
                // body.
                sb.AppendFormat("--{0}--\r\n", boundary);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Escapes leading periods in lines per RFC 5321 Section 4.5.2.
        /// </summary>
        private static string PerformDotStuffing(string text)
        {
            // A null or empty body produces no body lines at all.
            if (string.IsNullOrEmpty(text))
                return "";

            var sb = new StringBuilder();
            using (var sr = new StringReader(text))
            {
                string line;
                // StringReader.ReadLine splits on CR, LF or CRLF, and every line is written back
                // with CRLF. Bare LF line endings are therefore normalised, and the last line
                // always ends in CRLF.
                while ((line = sr.ReadLine()) != null)
                {
                    // Doubling the leading period turns ".hidden" into "..hidden", and a line
                    // holding only "." can no longer end DATA early.
                    if (line.StartsWith("."))
                    {
                        sb.Append(".");
                    }
                    sb.Append(line).Append("\r\n");
                }
            }
            return sb.ToString();
        }
    }
}
