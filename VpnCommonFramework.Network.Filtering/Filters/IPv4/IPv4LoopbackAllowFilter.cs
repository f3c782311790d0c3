/*
 * Configures a named IPv4 network filter with a single loopback address condition and an Allow
 * policy.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering.Filters.IPv4
{
    public class IPv4LoopbackAllowFilter : NetworkFilter
    {
        public IPv4LoopbackAllowFilter()
        {
            FilterName = "IPv4-Loopback-Allow-Filter";
            AddIPAddressCondition(new IPv4AddressFilterRule(IPAddress.Loopback, IPAddress.Parse("255.0.0.0")));
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv4;
        }
    }
}
