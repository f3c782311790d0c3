/*
 * IPv6 address rule that pairs an address with a prefix length in bits, where 128 means one host
 * and 64 is the builder's default.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering
{
    public class IPv6AddressFilterRule : IPAddressFilterRule
    {
        public IPv6AddressFilterRule(IPAddress ipAddress, byte prefix)
        {
            IPAddress = ipAddress;
            Prefix = prefix;
        }

        public byte Prefix { get; set; }
    }
}
