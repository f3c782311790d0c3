using System;

namespace VpnSDK.Public.Exceptions
{
    /// <summary>
    /// The server list could not be fetched.
    /// </summary>
    public class VpnSDKFetchLocationsException : VpnSDKBaseException
    {
        public VpnSDKFetchLocationsException(string message) : base(message) { }
        public VpnSDKFetchLocationsException(string message, Exception inner) : base(message, inner) { }
    }
}
