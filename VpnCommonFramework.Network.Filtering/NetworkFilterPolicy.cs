/*
 * Allow is 0, so a default or unset policy reads as Allow.
 */
namespace VpnCommonFramework.Network.Filtering
{
    public enum NetworkFilterPolicy
    {
        Allow = 0,
        Deny = 1
    }
}
