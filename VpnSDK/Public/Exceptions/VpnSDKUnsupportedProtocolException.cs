using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The requested connection type is not available on this machine.
    /// </summary>
    public class VpnSDKUnsupportedProtocolException : VpnSDKBaseException
    {
        public VpnSDKUnsupportedProtocolException(string message) : base(message) { }
        public VpnSDKUnsupportedProtocolException(string message, Exception inner) : base(message, inner) { }
    }
}
