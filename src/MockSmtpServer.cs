/*
 * Accepts SMTP connections on a TCP port and captures each message a client sends, replying as a
 * mail server would but passing nothing on. Start opens a listener and hands it to a background
 * accept loop. Each accepted connection gets its own task, which runs the command dialogue, builds
 * one ReceivedEmail per DATA transaction and raises EmailReceived with it. Stop cancels the shared
 * token source and stops the listener, and the accept loop ends on the exception that follows.
 * LogMessage and EmailReceived can be raised from worker tasks, not from the caller's thread.
 */
namespace SimpleTroubleshooter
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class MockSmtpServer
    {
        /// <summary>
        /// Both are replaced on each Start and cleared by Stop. The accept loop receives the
        /// listener and token as arguments, so a later Start never swaps them under a loop that is
        /// still running.
        /// </summary>
        private TcpListener _listener;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Raised on the connection's own task after the 250 reply to DATA. A slow handler delays
        /// the next command read for that client.
        /// </summary>
        public event Action<ReceivedEmail> EmailReceived;
        /// <summary>
        /// The flag is true for start failures and listener errors. Per-client errors are logged
        /// with false.
        /// </summary>
        public event Action<string, bool> LogMessage;
        public event Action StatusChanged;

        public bool IsRunning { get; private set; }
        public int Port { get; private set; }

        public void Start(int port)
        {
            // Stopping first lets Start restart on another port. If a listener existed, this also
            // logs the stop and raises StatusChanged, so a restart raises StatusChanged twice.
            this.Stop();
            this._cts = new CancellationTokenSource();
            this.Port = port;

            try
            {
                // IPAddress.Any binds every local interface. A port already in use makes Start
                // throw here, and the catch below handles it.
                this._listener = new TcpListener(IPAddress.Any, port);
                this._listener.Start();
                this.IsRunning = true;
                this.OnLog($"Mock SMTP Server listening on port {port} (Catch-All Receiver)", false);
                // The loop task is not awaited, so Start returns as soon as the listener is open.
                Task.Run(async () => await this.ListenLoopAsync(this._listener, this._cts.Token), this._cts.Token);
            }
            catch (Exception ex)
            {
                this.IsRunning = false;
                this.OnLog($"Failed to start Mock SMTP Server on port {port}: {ex.Message}", true);
                // The exception is rethrown after logging, so the StatusChanged call below is
                // skipped on failure.
                throw;
            }

            if (this.StatusChanged != null)
            {
                this.StatusChanged();
            }
        }

        public void Stop()
        {
            if (this._cts != null)
            {
                // Cancelling first means the accept loop and client handlers see the token as
                // cancelled, which silences their error logs during shutdown.
                this._cts.Cancel();
                this._cts = null;
            }

            if (this._listener != null)
            {
                try
                {
                    // AcceptTcpClientAsync takes no token, so stopping the listener is what makes
                    // a pending accept throw and ends ListenLoopAsync. Connections already
                    // accepted are not closed by this.
                    this._listener.Stop();
                }
                catch
                {
                }

                this._listener = null;
                this.IsRunning = false;
                this.OnLog("Mock SMTP Server stopped.", false);
            }

            // Raised even when nothing was running.
            if (this.StatusChanged != null)
            {
                this.StatusChanged();
            }
        }

        private async Task ListenLoopAsync(TcpListener listener, CancellationToken token)
        {
            // The token is checked only between accepts. A shutdown normally leaves the loop
            // through one of the catch blocks below.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Each client is handled without awaiting, so the loop can accept the next one
                    // at once. The token is not passed to the reads, so an open session runs until
                    // the client quits, disconnects or fails.
                    Task.Run(() => this.HandleClientAsync(client, token), token);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Errors caused by a requested shutdown are not logged.
                    if (!token.IsCancellationRequested)
                    {
                        this.OnLog("Mock SMTP listener error: " + ex.Message, true);
                    }
                    break;
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken token)
        {
            // Reading RemoteEndPoint can throw on a socket that has already gone, and in that case
            // the label stays "Unknown".
            string endpoint = "Unknown";
            try
            {
                if (client.Client != null && client.Client.RemoteEndPoint != null)
                {
                    endpoint = client.Client.RemoteEndPoint.ToString();
                }
            }
            catch
            {
            }

            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    // The reader and writer share one stream. AutoFlush pushes each reply out
                    // before the next read. UTF8Encoding(false) keeps a byte-order mark from being
                    // sent ahead of the 220 greeting.
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        await writer.WriteLineAsync(string.Format("220 {0} ESMTP SimpleTroubleshooter Mock Server", Environment.MachineName.ToLowerInvariant()));
                        
                        // Holds the envelope of the current transaction. ReceivedAt is the time of
                        // connection or last reset, not the time of DATA.
                        ReceivedEmail currentMessage = new ReceivedEmail { ReceivedAt = DateTime.Now, ClientEndPoint = endpoint };
                        string line;
                        // A null line means the client closed the connection, and a half-built
                        // message is then dropped without an event.
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            // Commands are matched by case-insensitive prefix after trimming, so
                            // "quit now" also ends the session.
                            string commandLine = line.Trim();
                            if (commandLine.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                            {
                                await writer.WriteLineAsync("221 2.0.0 Bye");
                                break;
                            }
                            else if (commandLine.StartsWith("EHLO", StringComparison.OrdinalIgnoreCase) || commandLine.StartsWith("HELO", StringComparison.OrdinalIgnoreCase))
                            {
                                // Every line but the last has a hyphen after the code, which tells
                                // the client more lines follow. HELO gets the same reply.
                                await writer.WriteLineAsync(string.Format("250-{0} greets you", Environment.MachineName.ToLowerInvariant()));
                                await writer.WriteLineAsync("250-SIZE 35882577");
                                await writer.WriteLineAsync("250-8BITMIME");
                                await writer.WriteLineAsync("250-AUTH LOGIN PLAIN");
                                await writer.WriteLineAsync("250 HELP");
                            }
                            else if (commandLine.StartsWith("AUTH LOGIN", StringComparison.OrdinalIgnoreCase))
                            {
                                // Base64 "Username:" -> "334 VXNlcm5hbWU6"
                                await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                                // Whatever the client sends is accepted without any check.
                                await reader.ReadLineAsync(); // Read Username silently
                                // Base64 "Password:" -> "334 UGFzc3dvcmQ6"
                                await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                                await reader.ReadLineAsync(); // Read Password silently
                                await writer.WriteLineAsync("235 2.7.0 Authentication successful");
                            }
                            else if (commandLine.StartsWith("AUTH PLAIN", StringComparison.OrdinalIgnoreCase))
                            {
                                // No further line is read here, so credentials sent on a separate
                                // line would reach the command loop and get 502.
                                await writer.WriteLineAsync("235 2.7.0 Authentication successful");
                            }
                            else if (commandLine.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase))
                            {
                                currentMessage.From = commandLine.Substring(10).Trim().Split(' ')[0].Trim(new char[] { '<', '>', ' ' });
                                await writer.WriteLineAsync("250 2.1.0 Ok");
                            }
                            else if (commandLine.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                            {
                                // "RCPT TO: <x@y>" yields "x@y". Duplicates are added again.
                                currentMessage.Recipients.Add(commandLine.Substring(8).Trim(new char[] { '<', '>', ' ' }));
                                await writer.WriteLineAsync("250 2.1.5 Ok");
                            }
                            else if (commandLine.StartsWith("RSET", StringComparison.OrdinalIgnoreCase))
                            {
                                // Discards the sender and recipients gathered so far on this
                                // connection.
                                currentMessage = new ReceivedEmail { ReceivedAt = DateTime.Now, ClientEndPoint = endpoint };
                                await writer.WriteLineAsync("250 2.0.0 Reset OK");
                            }
                            else if (commandLine.StartsWith("NOOP", StringComparison.OrdinalIgnoreCase))
                            {
                                await writer.WriteLineAsync("250 2.0.0 OK");
                            }
                            else if (commandLine.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                            {
                                // DATA is accepted whether or not MAIL FROM or RCPT TO came first.
                                await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                                StringBuilder contentBuilder = new StringBuilder();
                                string dataLine;
                                while ((dataLine = await reader.ReadLineAsync()) != null)
                                {
                                    // ReadLineAsync has already removed the line ending, so the
                                    // terminator arrives as a lone ".".
                                    if (dataLine == ".")
                                    {
                                        break;
                                    }
                                    // Removes the dot added by dot-stuffing, so "..foo" becomes
                                    // ".foo". A line with a single leading dot, such as ".x", is
                                    // kept as it is.
                                    if (dataLine.StartsWith(".."))
                                    {
                                        dataLine = dataLine.Substring(1);
                                    }
                                    // Lines are rejoined with CRLF whatever ending the client
                                    // used. If the stream ends before the ".", the content read so
                                    // far is still recorded and the event still raised.
                                    contentBuilder.Append(dataLine).Append("\r\n");
                                }
                                
                                currentMessage.RawContent = contentBuilder.ToString();
                                currentMessage.Subject = ExtractSubject(currentMessage.RawContent);
                                
                                // The queue id is the first 12 hex characters of a new GUID and is
                                // used nowhere else.
                                await writer.WriteLineAsync(string.Format("250 2.0.0 Ok: queued as {0}", Guid.NewGuid().ToString("N").Substring(0, 12)));
                                this.OnLog(string.Format("Received email from <{0}> to {1} recipient(s). Subject: '{2}'", currentMessage.From, currentMessage.Recipients.Count, currentMessage.Subject), false);
                                
                                if (this.EmailReceived != null)
                                {
                                    this.EmailReceived(currentMessage);
                                }
                                // A fresh message lets a second transaction on the same connection
                                // start empty.
                                currentMessage = new ReceivedEmail { ReceivedAt = DateTime.Now, ClientEndPoint = endpoint };
                            }
                            else
                            {
                                // Everything else gets 502, including an empty line.
                                await writer.WriteLineAsync("502 5.5.2 Command not implemented");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Client errors are logged as non-errors and are suppressed once Stop has
                    // cancelled the token.
                    if (!token.IsCancellationRequested)
                    {
                        this.OnLog(string.Format("Mock SMTP Client {0} error: {1}", endpoint, ex.Message), false);
                    }
                }
            }
        }

        /// <summary>
        /// Scans only the header block, up to the first blank line, and returns the first Subject
        /// header found. "Subject:  Hi " gives "Hi". Folded continuation lines are not joined, and
        /// encoded text is returned undecoded.
        /// </summary>
        private static string ExtractSubject(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "(No Subject)";
            }
            using (StringReader reader = new StringReader(raw))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        break;
                    }
                    if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(8).Trim();
                    }
                }
            }
            return "(No Subject)";
        }

        private void OnLog(string msg, bool isError)
        {
            if (this.LogMessage != null)
            {
                this.LogMessage(msg, isError);
            }
        }
    }
}
