/*
 * Prebuilt filter that denies all IPv6 traffic, using a single rule with a null address and a
 * prefix length of 0.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6AllAddressDenyFilter : NetworkFilter
    {
        public IPv6AllAddressDenyFilter()
        {
            FilterName = "IPv6-All-Address-Deny-Filter";
            AddIPAddressCondition(new IPv6AddressFilterRule(null, 0));
            FilterPolicy = NetworkFilterPolicy.Deny;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
