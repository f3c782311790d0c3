/*
 * Configures a named IPv4 network filter with a single address condition and an Allow policy.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4AllAddressAllowFilter : NetworkFilter
    {
        public IPv4AllAddressAllowFilter()
        {
            FilterName = "IPv4-All-Address-Allow-Filter";
            AddIPAddressCondition(new IPv4AddressFilterRule(IPAddress.Parse("0.0.0.0"), IPAddress.Parse("0.0.0.0")));
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
