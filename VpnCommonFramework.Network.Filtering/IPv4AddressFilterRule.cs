/*
 * Holds an IPv4 address and its subnet mask as one filter rule, storing both constructor arguments
 * as given without checks.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering
{
    public class IPv4AddressFilterRule : IPAddressFilterRule
    {
        public IPv4AddressFilterRule(IPAddress ipAddress, IPAddress subnet)
        {
            IPAddress = ipAddress;
            Subnet = subnet;
        }

        public IPAddress Subnet { get; set; }
    }
}
