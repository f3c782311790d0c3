/*
 * Transport protocol a connection configuration selects, UDP or TCP.
 */
namespace VpnSDK.Public.Enums
{
    public enum NetworkProtocolType
    {
        Udp,
        Tcp
    }
}
