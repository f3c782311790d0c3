/*
 * Prebuilt IPv4 filter that allows traffic on DHCP ports 67 (server) and 68 (client), using only
 * port conditions and no address rule.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4DhcpAllowFilter : NetworkFilter
    {
        /// <summary>
        /// These are int constants, but they pass to the ushort parameter implicitly because they
        /// are in-range constants.
        /// </summary>
        private const int DHCP_SERVER_PORT = 67;
        private const int DHCP_CLIENT_PORT = 68;
        public IPv4DhcpAllowFilter()
        {
            FilterName = "IPv4-DHCP-Allow-Filter";
            AddPortCondition(DHCP_SERVER_PORT);
            AddPortCondition(DHCP_CLIENT_PORT);
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
