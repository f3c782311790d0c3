/*
 * Prebuilt IPv6 filter that allows traffic on port 53 only, with no address, interface or
 * application condition.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6DnsAllowFilter : NetworkFilter
    {
        private const int DNS_PORT = 53;

        public IPv6DnsAllowFilter()
        {
            FilterName = "IPv6-DNS-Allow-Filter";
            AddPortCondition(DNS_PORT);
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
