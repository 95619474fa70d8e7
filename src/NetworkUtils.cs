/*
 * Gathers network diagnostics: a snapshot of every adapter that is up, with its addresses and
 * gateways as strings; the non-loopback IPv4 addresses taken from that snapshot; whether a local
 * TCP port has a listener; and a timed TCP connect probe. GetLocalIPv4Addresses builds on
 * GetActiveAdapters, so any filtering added there carries through. The port check and the probe
 * stand alone and share no state.
 */
namespace SimpleTroubleshooter
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// Plain holder that GetActiveAdapters fills, with every address and gateway already turned
    /// into text.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public NetworkInterfaceType InterfaceType { get; set; }
        public OperationalStatus Status { get; set; }
        public List<string> IPv4Addresses { get; set; }
        public List<string> IPv6Addresses { get; set; }
        public List<string> Gateways { get; set; }
    }

    public static class NetworkUtils
    {
        /// <summary>
        /// Adapters that are not Up are skipped, so a disconnected adapter never appears. An
        /// adapter that is up but has no addresses still appears, with empty lists.
        /// </summary>
        public static List<NetworkAdapterInfo> GetActiveAdapters()
        {
            var list = new List<NetworkAdapterInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var props = nic.GetIPProperties();
                // Unicast addresses are read once and then split by address family into the IPv4
                // and IPv6 lists.
                var unicast = props.UnicastAddresses.Select(u => u.Address).ToList();
                list.Add(new NetworkAdapterInfo
                {
                    Name = nic.Name, Description = nic.Description,
                    InterfaceType = nic.NetworkInterfaceType, Status = nic.OperationalStatus,
                    IPv4Addresses = unicast.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList(),
                    IPv6Addresses = unicast.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Select(a => a.ToString()).ToList(),
                    Gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).ToList()
                });
            }
            return list;
        }

        public static List<string> GetLocalIPv4Addresses()
        {
            // Only loopback is excluded, by interface type; addresses from every other up adapter
            // are flattened into one list, in adapter order.
            return GetActiveAdapters().Where(a => a.InterfaceType != NetworkInterfaceType.Loopback).SelectMany(a => a.IPv4Addresses).ToList();
        }

        public static bool IsPortInUse(int port)
        {
            var props = IPGlobalProperties.GetIPGlobalProperties();
            // Mono lists every TCP socket as a listener (TIME_WAIT included) and keeps the listening ones among its connections
            var connections = props.GetActiveTcpConnections();
            // If any connection reports Listen, the connection list is taken to include the
            // listeners and is the only one searched; otherwise the ordinary listener list is
            // used.
            if (connections.Any(c => c.State == TcpState.Listen))
                return connections.Any(c => c.State == TcpState.Listen && c.LocalEndPoint.Port == port);
            return props.GetActiveTcpListeners().Any(ep => ep.Port == port);
        }

        /// <summary>
        /// Returns whether the connect succeeded, the elapsed milliseconds and an error text that
        /// is null on success. A wrong host or refused port comes back as a false result, not an
        /// exception.
        /// </summary>
        public static async Task<Tuple<bool, long, string>> TestTcpConnectionAsync(string host, int port, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(host, port);
                    // On timeout the pending connect is not awaited again, and the using block
                    // disposes the client on return.
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect)
                        return Tuple.Create(false, sw.ElapsedMilliseconds, $"Timed out after {timeoutMs} ms");
                    // Awaiting again rethrows any connect failure so that the catch below can
                    // report its message.
                    await connect;
                    return Tuple.Create(true, sw.ElapsedMilliseconds, (string)null);
                }
                catch (Exception ex)
                {
                    return Tuple.Create(false, sw.ElapsedMilliseconds, ex.Message);
                }
            }
        }
    }
}
