using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The VPN server refused the user's VPN credentials.
    /// </summary>
    public class VpnSDKVPNAuthenticationException : VpnSDKBaseException
    {
        public VpnSDKVPNAuthenticationException(string message) : base(message) { }
        public VpnSDKVPNAuthenticationException(string message, Exception inner) : base(message, inner) { }
    }
}
