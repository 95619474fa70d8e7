/*
 * Tests WebServerManager over real sockets: a CustomJson response on HTTP, and a Default response
 * on HTTPS after a restart on the same ports. It also checks the RequestReceived item for that
 * HTTPS request and the export of a generated self-signed certificate. Finally it checks that
 * ports are released when Start fails or Stop is called.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace SimpleTroubleshooter.Tests
{
    public class WebServerManagerTests
    {
        /// <summary>
        /// Sends a GET with an X-Probe header and accepts any server certificate, so the
        /// self-signed HTTPS one passes. GetResponse throws on error statuses, so callers only see
        /// successful responses.
        /// </summary>
        static HttpWebResponse Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("X-Probe", "yes");
            request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Binding on all addresses throws SocketException if any listener still holds the port.
        /// </summary>
        static void AssertFree(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public async Task AnswersHttpAndHttpsAndReportsRequests()
        {
            int httpPort = TestPorts.Free(), httpsPort = TestPorts.Free();
            var web = new WebServerManager { ResponseMode = "CustomJson", CustomResponseBody = "{\"ok\":true}", CustomStatusCode = 201 };
            var https = new TaskCompletionSource<RequestLogItem>();
            // Filters on protocol so that only an HTTPS request completes the task.
            web.RequestReceived += item => { if (item.Protocol == "HTTPS") https.TrySetResult(item); };
            web.Start(httpPort, httpsPort, true, true, "localhost");
            try
            {
                using (var response = Get($"http://localhost:{httpPort}/api"))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal(201, (int)response.StatusCode);
                    Assert.Equal("application/json; charset=utf-8", response.ContentType);
                    Assert.Equal("{\"ok\":true}", reader.ReadToEnd());
                }

                // Restarting on the same ports checks that Stop released them and that Default
                // mode answers 200.
                web.Stop();
                web.ResponseMode = "Default";
                web.Start(httpPort, httpsPort, true, true, "localhost");
                using (var response = Get($"https://localhost:{httpsPort}/secure?x=1"))
                    Assert.Equal(200, (int)response.StatusCode);

                Assert.Same(https.Task, await Task.WhenAny(https.Task, Task.Delay(5000)));
                var item = await https.Task;
                Assert.Equal("GET", item.Method);
                Assert.Equal("/secure?x=1", item.Path);
                Assert.Equal(200, item.StatusCode);
                // The request sent X-Probe, but the lookup uses lower case, so the logged headers
                // must be found under that key.
                Assert.Equal("yes", item.Headers["x-probe"]);
                Assert.False(string.IsNullOrEmpty(item.TlsInfo));
            }
            finally
            {
                web.Stop();
            }
        }

        [Fact]
        public void CertificateExportPortConflictAndStop()
        {
            var web = new WebServerManager();
            string path = Path.GetTempFileName();
            try
            {
                web.GenerateSelfSignedCertificate("test.local");
                web.ExportCertificate(path);
                Assert.Equal("CN=test.local", new X509Certificate2(path).Subject);
            }
            finally
            {
                File.Delete(path);
            }

            int httpPort = TestPorts.Free(), httpsPort = TestPorts.Free();
            // Holding the HTTPS port makes Start throw, and any HTTP listener it opened first must
            // be released.
            var taken = new TcpListener(IPAddress.Any, httpsPort);
            taken.Start();
            try
            {
                Assert.ThrowsAny<SocketException>(() => web.Start(httpPort, httpsPort, true, true, "localhost"));
                AssertFree(httpPort);
            }
            finally
            {
                taken.Stop();
            }

            // With the conflict gone, the same instance starts, and Stop must free both ports.
            web.Start(httpPort, httpsPort, true, true, "localhost");
            web.Stop();
            AssertFree(httpPort);
            AssertFree(httpsPort);
        }
    }
}
