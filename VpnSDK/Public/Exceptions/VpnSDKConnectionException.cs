/*
 * Both constructors pass through to VpnSDKBaseException, and the second keeps the underlying cause
 * as InnerException.
 */
using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The VPN connection failed.
    /// </summary>
    public class VpnSDKConnectionException : VpnSDKBaseException
    {
        public VpnSDKConnectionException(string message) : base(message) { }
        public VpnSDKConnectionException(string message, Exception inner) : base(message, inner) { }
    }
}
