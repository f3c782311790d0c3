/*
 * Connection states, with Failed kept apart from Disconnected.
 */
namespace VpnSDK.Public.Enums
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Failed
    }
}
