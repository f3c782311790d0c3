/*
 * Tunnel type; OpenVpnConnectionConfiguration always reports OpenVpn.
 */
namespace VpnSDK.Public.Enums
{
    public enum NetworkConnectionType
    {
        OpenVpn,
        Ikev2
    }
}
