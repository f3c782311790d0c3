using System;

namespace VpnCommonFramework.Api
{
    /// <summary>
    /// This means the Bearer Token has expired. It may need to be refreshed.
    /// </summary>
    public class ApiBearerTokenExpiredException : Exception
    {
        /// <summary>
        /// Kept apart from the invalid-token type so callers can tell expiry from rejection.
        /// </summary>
        public ApiBearerTokenExpiredException(string message) : base(message)
        { }

        public ApiBearerTokenExpiredException(string message, Exception inner) : base(message, inner)
        { }
    }
}
