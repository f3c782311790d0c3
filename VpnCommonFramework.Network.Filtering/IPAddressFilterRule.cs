/*
 * Base for address rules that holds only the address; subclasses add a mask or a prefix.
 */
using System.Net;

namespace VpnCommonFramework.Network.Filtering
{
    public abstract class IPAddressFilterRule
    {
        public IPAddress IPAddress { get; set; }
    }
}
