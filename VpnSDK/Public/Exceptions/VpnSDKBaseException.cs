using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// Every error the SDK reports derives from this type.
    /// </summary>
    public class VpnSDKBaseException : Exception
    {
        public VpnSDKBaseException(string message) : base(message) { }
        public VpnSDKBaseException(string message, Exception inner) : base(message, inner) { }
    }
}
