/*
 * Prebuilt IPv4 filter that denies traffic on port 53 only, with no address, interface or
 * application condition.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4DnsDenyFilter : NetworkFilter
    {
        private const int DNS_PORT = 53;

        public IPv4DnsDenyFilter()
        {
            FilterName = "IPv4-DNS-Deny-Filter";
            AddPortCondition(DNS_PORT);
            FilterPolicy = NetworkFilterPolicy.Deny;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
