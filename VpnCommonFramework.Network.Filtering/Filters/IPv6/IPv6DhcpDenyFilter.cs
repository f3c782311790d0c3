/*
 * Prebuilt IPv6 filter that denies DHCPv6 ports 547 (server) and 546 (client). These ports differ
 * from the IPv4 DHCP ports, and no address rule is set.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6DhcpDenyFilter : NetworkFilter
    {
        private const int DHCP_SERVER_PORT = 547;
        private const int DHCP_CLIENT_PORT = 546;
        public IPv6DhcpDenyFilter()
        {
            FilterName = "IPv6-DHCP-Deny-Filter";
            AddPortCondition(DHCP_SERVER_PORT);
            AddPortCondition(DHCP_CLIENT_PORT);
            FilterPolicy = NetworkFilterPolicy.Deny;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
