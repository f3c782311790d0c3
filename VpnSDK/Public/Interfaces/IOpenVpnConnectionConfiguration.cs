/*
 * OpenVPN options: scrambling forces TCP, and a Default cipher passes no cipher into
 * ServerOptions.
 */
using VpnSDK.Public.Enums;

namespace VpnSDK.Public.Interfaces
{
    public interface IOpenVpnConnectionConfiguration : IConnectionConfiguration
    {
        bool Scramble { get; }
        NetworkProtocolType NetworkProtocol { get; }
        OpenVpnCipherType Cipher { get; }
    }
}
