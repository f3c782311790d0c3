/*
 * Prebuilt IPv6 filter that denies traffic on port 53 only, with no address, interface or
 * application condition.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6DnsDenyFilter : NetworkFilter
    {
        private const int DNS_PORT = 53;

        public IPv6DnsDenyFilter()
        {
            FilterName = "IPv6-DNS-Deny-Filter";
            AddPortCondition(DNS_PORT);
            FilterPolicy = NetworkFilterPolicy.Deny;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
