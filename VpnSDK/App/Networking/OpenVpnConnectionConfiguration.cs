/*
 * OpenVPN connection settings for the SDK: ConnectionType is fixed to OpenVpn, while scramble,
 * protocol and cipher stay settable.
 */
using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Enums;

namespace App.Networking
{
	class OpenVpnConnectionConfiguration : IOpenVpnConnectionConfiguration
	{
		public NetworkConnectionType ConnectionType => NetworkConnectionType.OpenVpn;
		public bool Scramble { get; set; }
		public NetworkProtocolType NetworkProtocol { get; set; }
		public OpenVpnCipherType Cipher { get; set; }
	}
}
