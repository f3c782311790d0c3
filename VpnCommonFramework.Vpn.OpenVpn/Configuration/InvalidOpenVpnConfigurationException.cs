/*
 * Raised for an incomplete OpenVPN configuration; the message alone says which settings are
 * required.
 */
using System;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public class InvalidOpenVpnConfigurationException : Exception
    {
        public InvalidOpenVpnConfigurationException() : base("The OpenVPN configuration lacks its server, credentials, cipher or scramble key.") { }
    }
}
