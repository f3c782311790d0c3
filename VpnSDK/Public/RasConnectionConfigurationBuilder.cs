/*
 * A fluent builder that sets only the connection type; Build returns the builder's single
 * instance.
 */
using App.Networking;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;

namespace VpnSDK.Public
{
    public class RasConnectionConfigurationBuilder
    {
        private readonly RasConnectionConfiguration _configuration = new RasConnectionConfiguration();

        public RasConnectionConfigurationBuilder SetConnectionType(NetworkConnectionType connectionType)
        {
            // GetServer asks for IKEv2 servers only when this is Ikev2; any other value takes the
            // OpenVPN branch.
            _configuration.ConnectionType = connectionType;
            return this;
        }

        public IRasConnectionConfiguration Build() => _configuration;
    }
}
