/*
 * Configures a named IPv4 network filter with a single address condition and a Deny policy.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4AllAddressDenyFilter : NetworkFilter
    {
        public IPv4AllAddressDenyFilter()
        {
            FilterName = "IPv4-All-Address-Deny-Filter";
            AddIPAddressCondition(new IPv4AddressFilterRule(IPAddress.Parse("0.0.0.0"), IPAddress.Parse("0.0.0.0")));
            FilterPolicy = NetworkFilterPolicy.Deny;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
