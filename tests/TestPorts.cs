/*
 * Binds loopback port 0 so the system picks an unused port, then releases it and returns its
 * number.
 */
using System.Net;
using System.Net.Sockets;

namespace SimpleTroubleshooter.Tests
{
    static class TestPorts
    {
        public static int Free()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
