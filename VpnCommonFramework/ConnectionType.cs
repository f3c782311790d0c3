/*
 * The connection kind stored on Server and ServerOptions.
 */
namespace VpnCommonFramework
{
    public enum ConnectionType
    {
        OpenVpn,
        OpenVpnTcpScramble,
        Ikev2
    }
}
