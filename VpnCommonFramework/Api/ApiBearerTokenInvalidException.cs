using System;

namespace VpnCommonFramework.Api
{
    /// <summary>
    /// This means either the Bearer Token or Wrapped Password was not accepted. It may need to be refreshed.
    /// </summary>
    public class ApiBearerTokenInvalidException : Exception
    {
        /// <summary>
        /// Also not an ApiException; callers may refresh the token and retry.
        /// </summary>
        public ApiBearerTokenInvalidException(string message) : base(message)
        { }

        public ApiBearerTokenInvalidException(string message, Exception inner) : base(message, inner)
        { }
    }
}
