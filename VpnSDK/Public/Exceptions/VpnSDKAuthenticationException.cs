using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The VPN API refused the login.
    /// </summary>
    public class VpnSDKAuthenticationException : VpnSDKBaseException
    {
        public VpnSDKAuthenticationException(string message) : base(message) { }
        public VpnSDKAuthenticationException(string message, Exception inner) : base(message, inner) { }
    }
}
