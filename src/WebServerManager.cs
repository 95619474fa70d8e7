/*
 * Runs a small diagnostic web server on raw TCP listeners, one for HTTP and one for HTTPS, each on
 * its own background accept loop. Each accepted client gets its own task, which reads one request,
 * answers with a fixed or configured response and closes the connection. For HTTPS the server
 * makes and reuses a self-signed certificate. One cancellation token per Start call is shared by
 * both loops and all client handlers; Stop cancels it and stops the listeners, which ends the
 * pending accepts. Progress goes out through LogMessage, and each completed request is reported
 * through RequestReceived.
 */
namespace SimpleTroubleshooter
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Operators;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    public class WebServerManager
    {
        private TcpListener _httpListener;
        private TcpListener _httpsListener;
        /// <summary>
        /// Created fresh by every Start; its token is captured by the loops and handlers of that
        /// run only.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// The second argument is true for errors and false for ordinary progress.
        /// </summary>
        public event Action<string, bool> LogMessage;
        public event Action<RequestLogItem> RequestReceived;

        /// <summary>
        /// Recognised values are "CustomText", "CustomJson" and "CustomHtml"; any other value
        /// serves the built-in page with status 200.
        /// </summary>
        public string ResponseMode { get; set; } = "Default";
        public string CustomResponseBody { get; set; }
        /// <summary>
        /// Used only in the custom modes; the built-in page always answers 200.
        /// </summary>
        public int CustomStatusCode { get; set; } = 200;

        public int CurrentHttpPort { get; private set; }
        public int CurrentHttpsPort { get; private set; }
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// Stop runs first, so a restart releases the previous ports before binding again. If
        /// either listener fails, for example because the port is taken, the failure is logged, any
        /// listener already started is stopped and the exception is rethrown.
        /// </summary>
        public void Start(int httpPort, int httpsPort, bool enableHttp, bool enableHttps, string certHostname)
        {
            this.Stop();
            this._cts = new CancellationTokenSource();

            try
            {
                if (enableHttp)
                {
                    this._httpListener = this.Listen(httpPort, false);
                    this.CurrentHttpPort = httpPort;
                }

                if (enableHttps)
                {
                    if (this.Certificate == null || this.Certificate.GetNameInfo(X509NameType.SimpleName, false) != certHostname)
                    {
                        this.GenerateSelfSignedCertificate(certHostname);
                    }
                    this._httpsListener = this.Listen(httpsPort, true);
                    this.CurrentHttpsPort = httpsPort;
                }
            }
            catch (Exception ex)
            {
                this.OnLog("Failed to start Web Server: " + ex.Message, true);
                this.Stop();
                throw;
            }
        }

        /// <summary>
        /// Returns without logging when no listener exists, but the token is still cancelled first.
        /// Because Start calls this, a restart logs "Web Server stopped." before the new listeners
        /// start.
        /// </summary>
        public void Stop()
        {
            if (this._cts != null)
            {
                this._cts.Cancel();
                this._cts = null;
            }

            if (this._httpListener == null && this._httpsListener == null)
            {
                return;
            }

            foreach (TcpListener listener in new[] { this._httpListener, this._httpsListener })
            {
                if (listener != null)
                {
                    listener.Stop();
                }
            }

            this._httpListener = null;
            this._httpsListener = null;
            this.OnLog("Web Server stopped.", false);
        }

        /// <summary>
        /// Makes a 2048-bit RSA key pair and a self-issued certificate whose subject and issuer are
        /// both CN=hostname. The pair is packed into an in-memory PKCS#12 blob and loaded back, so
        /// that Certificate carries the private key SslStream needs.
        /// </summary>
        public void GenerateSelfSignedCertificate(string hostname)
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=" + hostname);
            var generator = new X509V3CertificateGenerator();
            // Using the current tick count gives each new certificate a different serial.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Dated one day back, so a client whose clock runs a little behind still sees the
            // certificate as valid.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keys.Public);
            IPAddress address;
            int nameType = IPAddress.TryParse(hostname, out address) ? GeneralName.IPAddress : GeneralName.DnsName;
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(nameType, hostname)));
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(hostname, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                // The password only protects the blob between saving it here and loading it on the
                // next line.
                const string password = "SimpleTroubleshooter";
                store.Save(pfx, password.ToCharArray(), new SecureRandom());
                this.Certificate = new X509Certificate2(pfx.ToArray(), password, X509KeyStorageFlags.Exportable);
            }
            this.OnLog(string.Format("Generated self-signed certificate for CN={0} (thumbprint {1})", hostname, this.Certificate.Thumbprint), false);
        }

        /// <summary>
        /// Writes only the public certificate, without the private key. A certificate must already
        /// exist, from Start with HTTPS or a direct generate call.
        /// </summary>
        public void ExportCertificate(string path)
        {
            File.WriteAllBytes(path, this.Certificate.Export(X509ContentType.Cert));
            this.OnLog("Certificate exported to " + path, false);
        }

        private TcpListener Listen(int port, bool secure)
        {
            // IPAddress.Any binds every IPv4 interface on the port.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            this.OnLog(string.Format("{0} listener started on port {1}", secure ? "HTTPS" : "HTTP", port), false);
            CancellationToken token = this._cts.Token;
            // The accept loop runs in the background and is not awaited, so Listen returns as soon
            // as binding succeeds.
            Task.Run(async () => await this.ListenLoopAsync(listener, secure, token), token);
            return listener;
        }

        /// <summary>
        /// Cancellation is checked only between accepts; a pending accept ends when Stop stops the
        /// listener, which surfaces as the disposal or socket exceptions that break the loop
        /// quietly. Each client is handed off without being awaited, so one slow client does not
        /// block further accepts.
        /// </summary>
        private async Task ListenLoopAsync(TcpListener listener, bool secure, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    Task.Run(() => this.HandleClientAsync(client, secure, token), token);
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
                    if (!token.IsCancellationRequested)
                    {
                        this.OnLog("Web listener error: " + ex.Message, true);
                    }
                    break;
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, bool secure, CancellationToken token)
        {
            var item = new RequestLogItem { Timestamp = DateTime.Now, Protocol = secure ? "HTTPS" : "HTTP", ClientEndPoint = "Unknown" };
            try
            {
                // Reading the endpoint can fail if the socket has already gone; the log then keeps
                // "Unknown".
                item.ClientEndPoint = client.Client.RemoteEndPoint.ToString();
            }
            catch
            {
            }

            using (client)
            {
                try
                {
                    // A client that stalls for 15 seconds makes its reads or writes fail, which
                    // ends up in the catch below.
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    Stream stream = client.GetStream();
                    if (secure)
                    {
                        // With false, disposing the TLS stream also closes the underlying network
                        // stream.
                        var sslStream = new SslStream(stream, false);
                        await sslStream.AuthenticateAsServerAsync(this.Certificate);
                        item.TlsInfo = sslStream.SslProtocol.ToString();
                        stream = sslStream;
                    }

                    using (stream)
                    using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1")))
                    {
                        Stopwatch stopwatch = Stopwatch.StartNew();
                        string requestLine = await reader.ReadLineAsync();
                        // A null line means the client closed without sending anything; nothing is
                        // logged or answered.
                        if (string.IsNullOrEmpty(requestLine))
                        {
                            return;
                        }

                        StringBuilder raw = new StringBuilder(requestLine).Append("\r\n");
                        // "GET /index.html HTTP/1.1" gives Method "GET" and Path "/index.html"; a
                        // line with no space gives Path "/".
                        string[] parts = requestLine.Split(' ');
                        item.Method = parts[0];
                        item.Path = parts.Length > 1 ? parts[1] : "/";

                        string line;
                        // Header reading ends at the blank line or at end of stream. If a name
                        // repeats, its last value wins. Lines with no colon, or a colon first, are
                        // kept only in the raw text.
                        while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                        {
                            raw.Append(line).Append("\r\n");
                            int colon = line.IndexOf(':');
                            if (colon > 0)
                            {
                                item.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                            }
                        }
                        raw.Append("\r\n");

                        string lengthValue;
                        int length;
                        // The body is read only when Content-Length parses to a positive number.
                        // The buffer is capped at 65536 chars, but the loop still reads the whole
                        // length in chunks: 100000 reads as 65536 then 34464. A stream that ends
                        // early leaves the body short.
                        if (item.Headers.TryGetValue("Content-Length", out lengthValue) && int.TryParse(lengthValue, out length) && length > 0)
                        {
                            char[] body = new char[Math.Min(length, 65536)];
                            int read;
                            while (length > 0 && (read = await reader.ReadBlockAsync(body, 0, Math.Min(length, body.Length))) > 0)
                            {
                                raw.Append(body, 0, read);
                                length -= read;
                            }
                        }
                        item.RawRequest = raw.ToString();

                        string contentType = "text/html";
                        // A null custom body is sent as an empty body.
                        string responseBody = this.CustomResponseBody ?? "";
                        item.StatusCode = this.CustomStatusCode;
                        switch (this.ResponseMode)
                        {
                            case "CustomText":
                                contentType = "text/plain";
                                break;
                            case "CustomJson":
                                contentType = "application/json";
                                break;
                            // HTML keeps the text/html default set above, so it only needs to skip
                            // the default branch.
                            case "CustomHtml":
                                break;
                            default:
                                // Method and path come from the client, so they are HTML-encoded
                                // before being placed in the page.
                                item.StatusCode = 200;
                                responseBody = string.Format(
                                    "<html><head><title>SimpleTroubleshooter</title></head><body><h1>SimpleTroubleshooter Web Server</h1><p>{0} {1} {2} from {3} at {4:yyyy-MM-dd HH:mm:ss}</p></body></html>",
                                    item.Protocol, WebUtility.HtmlEncode(item.Method), WebUtility.HtmlEncode(item.Path), item.ClientEndPoint, item.Timestamp);
                                break;
                        }

                        // Content-Length counts UTF-8 bytes, not chars: "é" is one char but two
                        // bytes.
                        byte[] bodyBytes = Encoding.UTF8.GetBytes(responseBody);
                        byte[] headBytes = Encoding.ASCII.GetBytes(string.Format(
                            "HTTP/1.1 {0} {1}\r\nContent-Type: {2}; charset=utf-8\r\nContent-Length: {3}\r\nServer: SimpleTroubleshooter\r\nConnection: close\r\n\r\n",
                            item.StatusCode, HttpWorkerRequest.GetStatusDescription(item.StatusCode), contentType, bodyBytes.Length));
                        await stream.WriteAsync(headBytes, 0, headBytes.Length);
                        await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
                        await stream.FlushAsync();

                        item.DurationMs = stopwatch.ElapsedMilliseconds;
                        this.OnLog(string.Format("{0} {1} {2} from {3} -> {4} ({5} ms)", item.Protocol, item.Method, item.Path, item.ClientEndPoint, item.StatusCode, item.DurationMs), false);
                        // Raised on the handler's background task, not on any particular thread.
                        if (this.RequestReceived != null)
                        {
                            this.RequestReceived(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors caused by shutdown are not logged. Other client errors are logged as
                    // ordinary messages rather than errors.
                    if (!token.IsCancellationRequested)
                    {
                        this.OnLog(string.Format("{0} client {1} error: {2}", item.Protocol, item.ClientEndPoint, ex.Message), false);
                    }
                }
            }
        }

        /// <summary>
        /// With no subscribers the message is simply dropped.
        /// </summary>
        private void OnLog(string msg, bool isError)
        {
            if (this.LogMessage != null)
            {
                this.LogMessage(msg, isError);
            }
        }
    }
}
