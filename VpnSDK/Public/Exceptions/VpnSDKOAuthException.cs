using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The API token expired or was refused; the user must log in again.
    /// </summary>
    public class VpnSDKOAuthException : VpnSDKBaseException
    {
        public VpnSDKOAuthException(string message) : base(message) { }
        public VpnSDKOAuthException(string message, Exception inner) : base(message, inner) { }
    }
}
