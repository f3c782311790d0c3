/*
 * Prebuilt filter that allows all IPv6 traffic. Its single rule has a null address and a prefix
 * length of 0, which covers the whole IPv6 range in prefix notation.
 */
namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6AllAddressAllowFilter : NetworkFilter
    {
        public IPv6AllAddressAllowFilter()
        {
            FilterName = "IPv6-All-Address-Allow-Filter";
            AddIPAddressCondition(new IPv6AddressFilterRule(null, 0));
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
