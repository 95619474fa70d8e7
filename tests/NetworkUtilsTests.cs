/*
 * Checks NetworkUtils against a real loopback listener. TestTcpConnectionAsync must report success
 * in Item1 only while something listens, and otherwise fail with a non-empty message in Item3.
 * IsPortInUse must follow the listener's life.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace SimpleTroubleshooter.Tests
{
    public class NetworkUtilsTests
    {
        [Fact]
        public async Task TcpTestConnectsOnlyToListeningPorts()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                var open = await NetworkUtils.TestTcpConnectionAsync("127.0.0.1", port, 4000);
                Assert.True(open.Item1, open.Item3);
            }
            finally
            {
                listener.Stop();
            }

            var closed = await NetworkUtils.TestTcpConnectionAsync("127.0.0.1", port, 4000);
            Assert.False(closed.Item1);
            Assert.False(string.IsNullOrEmpty(closed.Item3));

            // The .invalid domain is reserved and never resolves, so this case covers a failed
            // name lookup.
            var unresolved = await NetworkUtils.TestTcpConnectionAsync("no-such-host.invalid", port, 4000);
            Assert.False(unresolved.Item1);
            Assert.False(string.IsNullOrEmpty(unresolved.Item3));
        }

        [Fact]
        public void PortInUseFollowsListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(NetworkUtils.IsPortInUse(port));
            // One accepted and closed connection leaves a finished connection on the port after
            // Stop. IsPortInUse must still report false, counting only listeners.
            using (var client = new TcpClient("127.0.0.1", port))
                listener.AcceptTcpClient().Close();
            listener.Stop();
            Assert.False(NetworkUtils.IsPortInUse(port), "a closed connection still counts as a listener");
        }
    }
}
