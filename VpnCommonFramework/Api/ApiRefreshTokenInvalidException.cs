using System;

namespace VpnCommonFramework.Api
{
    /// <summary>
    /// This means the Refresh Token was not accepted.
    /// </summary>
    public class ApiRefreshTokenInvalidException : Exception
    {
        /// <summary>
        /// Derives from Exception, not ApiException, so a catch of ApiException never catches it.
        /// </summary>
        public ApiRefreshTokenInvalidException(string message) : base(message)
        { }

        public ApiRefreshTokenInvalidException(string message, Exception inner) : base(message, inner)
        { }
    }
}
