using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The VPN API gave no answer or one that could not be read.
    /// </summary>
    public class VpnSDKAPIException : VpnSDKBaseException
    {
        public VpnSDKAPIException(string message) : base(message) { }
        public VpnSDKAPIException(string message, Exception inner) : base(message, inner) { }
    }
}
