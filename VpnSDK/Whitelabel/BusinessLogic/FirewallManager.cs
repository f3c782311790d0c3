/*
 * Maintains the filter set of one FFPSharp engine from three inputs: the two switches, and the
 * connection status with its server. Each setter stores its input and calls Apply, which rebuilds
 * the whole set under a lock; with the kill switch off, the set is empty. Initialize opens the
 * engine but applies nothing, so filters appear on the next setter or status call. Reset closes
 * the engine and forgets status and server, but keeps both switches for the next Initialize.
 */
using NLog;
using NLog.Config;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using VpnCommonFramework;
using VpnCommonFramework.Network;
using VpnCommonFramework.Network.Filtering;
using VpnCommonFramework.Network.Filtering.FFPSharp;
using VpnCommonFramework.Network.Filtering.Filters.IPv4;
using VpnCommonFramework.Network.Filtering.Filters.IPv6;
using VpnSDK.Public.Enums;

namespace VpnSDK.Whitelabel.BusinessLogic
{
    /// <summary>
    /// The kill switch: with AllowOnlyVPNConnectivity on, only the VPN (its server and adapter), loopback, DHCP, DNS
    /// and, with AllowLANTraffic, the private ranges get through the filtering engine.
    /// </summary>
    internal class FirewallManager
    {
        // NetworkFilterBuilder's weights: allow filters are matched before the deny filters.
        private const byte DenyFilterWeight = 2;
        /// <summary>
        /// Deny filters weigh 2 and allow filters 5; the LAN, server and adapter filters get no
        /// weight here.
        /// </summary>
        private const byte AllowFilterWeight = 5;

        private readonly Logger _logger;
        private readonly SdkConfiguration _configuration;
        /// <summary>
        /// Guards _ffp and every filter edit; Initialize, Reset and Apply all take it.
        /// </summary>
        private readonly object _lock = new object();

        private FFPSharp _ffp;
        private bool _allowOnlyVpnConnectivity;
        private bool _allowLanTraffic;
        private ConnectionStatus _status = ConnectionStatus.Disconnected;
        private Server _server;

        private FirewallManager(LoggingConfiguration loggingConfiguration, SdkConfiguration configuration)
        {
            _logger = (loggingConfiguration?.LogFactory ?? LogManager.LogFactory).GetLogger(nameof(FirewallManager));
            _configuration = configuration;
        }

        public static FirewallManager Create(LoggingConfiguration loggingConfiguration, SdkConfiguration configuration)
            => new FirewallManager(loggingConfiguration, configuration);

        public void Initialize()
        {
            lock (_lock)
            {
                // Repeated calls keep the existing engine, which is named after the application.
                if (_ffp == null) _ffp = new FFPSharp(_configuration.ApplicationName);
            }
        }

        public void SetAllowOnlyVpnConnectivity(bool allowOnlyVpnConnectivity)
        {
            _allowOnlyVpnConnectivity = allowOnlyVpnConnectivity;
            Apply();
        }

        public void SetAllowLanTraffic(bool allowLanTraffic)
        {
            _allowLanTraffic = allowLanTraffic;
            Apply();
        }

        /// <summary>
        /// While Connecting or Connected, the server's address is let through; adapters are let
        /// through only once Connected.
        /// </summary>
        public void UpdateConnectionStatus(ConnectionStatus status, Server server)
        {
            _status = status;
            _server = server;
            Apply();
        }

        /// <summary>
        /// Removes every filter and closes the engine; Initialize opens it again.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _ffp?.Dispose();
                _ffp = null;
                _status = ConnectionStatus.Disconnected;
                _server = null;
            }
        }

        private void Apply()
        {
            lock (_lock)
            {
                // Before Initialize or after Reset, the inputs are only stored.
                if (_ffp == null) return;

                // The new filters go in before the old ones are taken out, so nothing gets through in between.
                List<NetworkFilter> old = _ffp.Filters.ToList();
                // With the switch off nothing is added, so removing the old filters below leaves
                // none.
                if (_allowOnlyVpnConnectivity)
                {
                    foreach (NetworkFilter filter in KillSwitchFilters()) _ffp.Filters.Add(filter);
                }

                // Removes only the snapshot, so just the filters that existed before this call are
                // taken out.
                old.ForEach(f => _ffp.Filters.Remove(f));
                _logger.Info($"Firewall: {_ffp.Filters.Count} filters, allow only VPN {_allowOnlyVpnConnectivity}, LAN {_allowLanTraffic}, {_status}");
            }
        }

        private IEnumerable<NetworkFilter> KillSwitchFilters()
        {
            // The iterator is lazy: it reads the fields as they are when Apply enumerates it under
            // the lock.
            yield return Weighted(new IPv4AllAddressDenyFilter(), DenyFilterWeight);
            yield return Weighted(new IPv6AllAddressDenyFilter(), DenyFilterWeight);
            yield return Weighted(new IPv4LoopbackAllowFilter(), AllowFilterWeight);
            yield return Weighted(new IPv6LoopbackAllowFilter(), AllowFilterWeight);
            yield return Weighted(new IPv4DhcpAllowFilter(), AllowFilterWeight);
            yield return Weighted(new IPv6DhcpAllowFilter(), AllowFilterWeight);
            yield return Weighted(new IPv4DnsAllowFilter(), AllowFilterWeight);
            yield return Weighted(new IPv6DnsAllowFilter(), AllowFilterWeight);

            if (_allowLanTraffic)
            {
                yield return new NetworkFilterBuilder().SetFilterName("IPv4-LAN-Allow-Filter").SetFilterPolicy(NetworkFilterPolicy.Allow).SetFilterIPAddressFamily(IPVersion.IPv4)
                    .AddIPv4Address(IPAddress.Parse("10.0.0.0"), IPAddress.Parse("255.0.0.0"))
                    .AddIPv4Address(IPAddress.Parse("172.16.0.0"), IPAddress.Parse("255.240.0.0"))
                    .AddIPv4Address(IPAddress.Parse("192.168.0.0"), IPAddress.Parse("255.255.0.0"))
                    .AddIPv4Address(IPAddress.Parse("169.254.0.0"), IPAddress.Parse("255.255.0.0"))
                    .GetResult();
                // IPv6 link-local fe80::/10 and unique-local fc00::/7.
                yield return new NetworkFilterBuilder().SetFilterName("IPv6-LAN-Allow-Filter").SetFilterPolicy(NetworkFilterPolicy.Allow).SetFilterIPAddressFamily(IPVersion.IPv6)
                    .AddIPv6AddressCondition(IPAddress.Parse("fe80::"), 10)
                    .AddIPv6AddressCondition(IPAddress.Parse("fc00::"), 7)
                    .GetResult();
            }

            // The server must be reachable while Connecting, before any tunnel exists, so the
            // handshake can get through.
            if (_server?.IPAddress != null && (_status == ConnectionStatus.Connecting || _status == ConnectionStatus.Connected))
            {
                yield return NetworkFilter.CreateWhitelistAddressFilter(_server.IPAddress);
            }

            // Adapters are listed synchronously through Task.Result while Apply holds the lock; a
            // null list counts as none.
            if (_status == ConnectionStatus.Connected)
            {
                // The tunnel itself: the IKEv2 (PPP) or TAP adapter.
                foreach (NetworkInterface adapter in Task.Run(NetworkInterfacesHelper.GetAllNetworkInterfaces).Result ?? new List<NetworkInterface>())
                {
                    // A TAP adapter is found by IsTapAdapter through the configured name or
                    // description prefix; every other non-PPP adapter stays blocked.
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ppp && !VpnConnectionManager.IsTapAdapter(adapter, _configuration)) continue;

                    foreach (IPVersion version in new[] { IPVersion.IPv4, IPVersion.IPv6 })
                    {
                        // One filter per address family, named after the version and the adapter,
                        // for example IPv4-VPN-Adapter-Ethernet 2-Allow-Filter.
                        yield return new NetworkFilterBuilder().SetFilterName($"{version}-VPN-Adapter-{adapter.Name}-Allow-Filter").SetFilterPolicy(NetworkFilterPolicy.Allow)
                            .SetFilterIPAddressFamily(version).AddNetworkInterfaceCondition(adapter).GetResult();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the weight on the filter itself and returns the same object.
        /// </summary>
        private static NetworkFilter Weighted(NetworkFilter filter, byte weight)
        {
            filter.FilterWeight = weight;
            return filter;
        }
    }
}
