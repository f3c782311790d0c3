/*
 * Prebuilt filter that allows IPv6 loopback traffic. It uses ::1 with prefix 128, so it matches
 * that one address, unlike the IPv4 loopback filter's /8 block.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering.Filters.IPv6
{
    public class IPv6LoopbackAllowFilter : NetworkFilter
    {
        public IPv6LoopbackAllowFilter()
        {
            FilterName = "IPv6-Loopback-Allow-Filter";
            AddIPAddressCondition(new IPv6AddressFilterRule(IPAddress.IPv6Loopback, 128));
            FilterPolicy = NetworkFilterPolicy.Allow;
            FilterIPAddressFamily = IPVersion.IPv6;
        }
    }
}
