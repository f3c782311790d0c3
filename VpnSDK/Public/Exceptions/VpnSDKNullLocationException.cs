using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// No server of the location fits the connection configuration.
    /// </summary>
    public class VpnSDKNullLocationException : VpnSDKBaseException
    {
        public VpnSDKNullLocationException(string message) : base(message) { }
        public VpnSDKNullLocationException(string message, Exception inner) : base(message, inner) { }
    }
}
