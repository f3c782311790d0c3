using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The call needs a logged-in user.
    /// </summary>
    public class VpnSDKNotAuthorizedException : VpnSDKBaseException
    {
        public VpnSDKNotAuthorizedException(string message) : base(message) { }
        public VpnSDKNotAuthorizedException(string message, Exception inner) : base(message, inner) { }
    }
}
