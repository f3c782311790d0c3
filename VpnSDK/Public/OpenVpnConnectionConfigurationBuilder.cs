/*
 * A fluent builder: each setter writes one option on a single OpenVpnConnectionConfiguration and
 * returns the builder, and Build hands that object out.
 */
using App.Networking;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;

namespace VpnSDK.Public
{
    public class OpenVpnConnectionConfigurationBuilder
    {
        private readonly OpenVpnConnectionConfiguration _configuration = new OpenVpnConnectionConfiguration();

        public OpenVpnConnectionConfigurationBuilder SetScramble(bool scramble)
        {
            _configuration.Scramble = scramble;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder SetNetworkProtocol(NetworkProtocolType networkProtocol)
        {
            _configuration.NetworkProtocol = networkProtocol;
            return this;
        }

        public OpenVpnConnectionConfigurationBuilder SetCipher(OpenVpnCipherType cipher)
        {
            _configuration.Cipher = cipher;
            return this;
        }

        /// <summary>
        /// Returns the builder's own instance, not a copy, so a setter called after Build changes
        /// the configuration already handed out.
        /// </summary>
        public IOpenVpnConnectionConfiguration Build() => _configuration;
    }
}
