/*
 * Address family of a filter; FilterCollection maps any non-IPv4 value to IPv6.
 */
namespace VpnCommonFramework.Network.Filtering
{
    public enum IPVersion
    {
        IPv4,
        IPv6
    }
}
