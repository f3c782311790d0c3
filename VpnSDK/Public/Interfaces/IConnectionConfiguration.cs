/*
 * Carries the connection type; ApiManager.GetServer asks for IKEv2 servers by it.
 */
using VpnSDK.Public.Enums;

namespace VpnSDK.Public.Interfaces
{
    public interface IConnectionConfiguration
    {
        NetworkConnectionType ConnectionType { get; }
    }
}
