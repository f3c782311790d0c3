/*
 * Holds one filter definition: a name, an allow or deny policy, an IP family, a weight, and four
 * condition lists for interfaces, ports, applications and IP rules. The lists start empty and are
 * filled by the Add methods or by subclass constructors, or they are replaced wholesale through
 * the list setters by NetworkFilterBuilder.GetResult. The static Create methods build
 * single-address filters through the builder, so they get its validation and default weight.
 * ToString summarizes whichever lists are non-empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace VpnCommonFramework.Network.Filtering
{
    /// <summary>
    /// Only the builder assigns FilterWeight, so filters made with new, such as the prebuilt
    /// subclasses, keep the byte default of 0. An unset FilterPolicy reads as Allow.
    /// </summary>
    public class NetworkFilter
    {
        /// <summary>
        /// The list properties return and replace these same instances, so adding to a list read
        /// from a property changes this filter. A builder-made filter also shares its lists with
        /// the builder.
        /// </summary>
        private List<NetworkInterface> _networkInterfaceConditions = new List<NetworkInterface>();
        private List<ushort> _portConditions = new List<ushort>();
        private List<ApplicationFilterRule> _applicationConditions = new List<ApplicationFilterRule>();
        private List<IPAddressFilterRule> _ipAddressConditions = new List<IPAddressFilterRule>();

        public void AddPortCondition(ushort portCondition)
        {
            _portConditions.Add(portCondition);
        }

        public void AddNetworkInterfaceCondition(NetworkInterface networkInterface)
        {
            _networkInterfaceConditions.Add(networkInterface);
        }

        public void AddIPAddressCondition(IPv4AddressFilterRule ipAddressFilterRule)
        {
            _ipAddressConditions.Add(ipAddressFilterRule);
        }

        public void AddIPAddressCondition(IPv6AddressFilterRule ipAddressFilterRule)
        {
            _ipAddressConditions.Add(ipAddressFilterRule);
        }

        public void AddApplicationCondition(ApplicationFilterRule applicationFilterRule)
        {
            _applicationConditions.Add(applicationFilterRule);
        }

        /// <summary>
        /// The path must parse as an absolute Uri: a rooted file path such as C:\Apps\x.exe becomes
        /// a file Uri, while a relative path makes the Uri constructor throw UriFormatException.
        /// </summary>
        public void AddApplicationCondition(string applicationPath)
        {
            _applicationConditions.Add(new ApplicationFilterRule(new System.Uri(applicationPath)));
        }

        /// <summary>
        /// Gets the name of the filter
        /// </summary>
        public string FilterName { get; set; }

        /// <summary>
        /// Gets the policy for this filter
        /// </summary>
        public NetworkFilterPolicy FilterPolicy { get; set; }
        
        /// <summary>
        /// Gets the IP version of this filter
        /// </summary>
        public IPVersion FilterIPAddressFamily { get; set; }
        
        /// <summary>
        /// Gets network interface conditions
        /// </summary>
        public List<NetworkInterface> NetworkInterfaceConditions { get => _networkInterfaceConditions; set => _networkInterfaceConditions = value; }

        /// <summary>
        /// Gets port conditions
        /// </summary>
        public List<ushort> PortConditions { get => _portConditions; set => _portConditions = value; }

        /// <summary>
        /// Gets the application conditions
        /// </summary>
        public List<ApplicationFilterRule> ApplicationConditions { get => _applicationConditions; set => _applicationConditions = value; }

        /// <summary>
        /// Gets the IP address conditions
        /// </summary>
        public List<IPAddressFilterRule> IPAddressConditions { get => _ipAddressConditions; set => _ipAddressConditions = value; }

        /// <summary>
        /// Gets the weight of this filter
        /// </summary>
        public byte FilterWeight { get; set; }

        public static NetworkFilter CreateWhitelistAddressFilter(IPAddress address)
        {
            return CreateAddressFilter(address, false);
        }

        public static NetworkFilter CreateWhitelistAddressFilter(string ipAddress)
        {
            return CreateAddressFilter(IPAddress.Parse(ipAddress), false);
        }

        public static NetworkFilter CreateBlacklistAddressFilter(IPAddress address)
        {
            return CreateAddressFilter(address, true);
        }

        public static NetworkFilter CreateBlacklistAddressFilter(string ipAddress)
        {
            return CreateAddressFilter(IPAddress.Parse(ipAddress), true);
        }

        private static NetworkFilter CreateAddressFilter(IPAddress address, bool block)
        {
            IPVersion ipVersion = address.AddressFamily == AddressFamily.InterNetwork ? IPVersion.IPv4 : IPVersion.IPv6;
            string prefix = ipVersion == IPVersion.IPv4 ? "IPv4" : "IPv6";
            string postfix = block ? "Deny" : "Allow";
            NetworkFilterBuilder builder = new NetworkFilterBuilder()
                    .SetFilterName($"{prefix}-{address}-{postfix}")
                    .SetFilterPolicy(block ? NetworkFilterPolicy.Deny : NetworkFilterPolicy.Allow)
                    .SetFilterIPAddressFamily(ipVersion);
            if (ipVersion == IPVersion.IPv4)
            {
                builder.AddIPv4AddressCondition(new IPv4AddressFilterRule(address, IPAddress.None));
            }
            else
            {
                builder.AddIPv6AddressCondition(new IPv6AddressFilterRule(address, 128));
            }

            return builder.GetResult();
        }

        /// <summary>
        /// Builds a header line, then one line for each non-empty list; the null-conditional checks
        /// skip any list that a caller set to null through a property.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{FilterPolicy} {FilterIPAddressFamily} Network Filter {GetHashCode()}");
            if (_portConditions?.Count > 0)
            {
                sb.AppendLine("Ports: " + string.Join(",", _portConditions));
            }

            if (_networkInterfaceConditions?.Count > 0)
            {
                sb.AppendLine("Network Adapters: " + string.Join(",", _networkInterfaceConditions));
            }

            if (_applicationConditions?.Count > 0)
            {
                // Applications print as full Uri strings, not through
                // ApplicationFilterRule.ToString, which would give only the local path.
                sb.AppendLine("Applications: " + string.Join(",", _applicationConditions.Select(x => x.ApplicationUri)));
            }

            if (_ipAddressConditions?.Count > 0)
            {
                // Only each rule's address is printed, so IPv4 masks and IPv6 prefixes are left
                // out. A null address, as in the IPv6 all-address rule, prints as an empty entry.
                sb.AppendLine("IP: " + string.Join(",", _ipAddressConditions.Select(x => x.IPAddress)));
            }

            return sb.ToString();
        }
    }
}
