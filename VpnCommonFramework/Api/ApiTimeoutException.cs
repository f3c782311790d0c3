using System;

namespace VpnCommonFramework.Api
{
    /// <summary>
    /// This means the server is taking longer than usual to respond or is simply not replying
    /// </summary>
    public class ApiTimeoutException : ApiException
    {
        /// <summary>
        /// A timeout gets no reply, so both stay null.
        /// </summary>
        public ApiTimeoutException(string message) : base(message, null, null)
        { }

        public ApiTimeoutException(string message, Exception inner) : base(message, inner, null, null)
        { }
    }
}
