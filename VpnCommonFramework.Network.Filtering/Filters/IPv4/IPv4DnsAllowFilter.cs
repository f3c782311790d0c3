/*
 * Prebuilt IPv4 filter that allows traffic on port 53 only, with no address, interface or
 * application condition.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4DnsAllowFilter : NetworkFilter
    {
        private const int DNS_PORT = 53;

        public IPv4DnsAllowFilter()
        {
            FilterName = "IPv4-DNS-Allow-Filter";
            AddPortCondition(DNS_PORT);
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
