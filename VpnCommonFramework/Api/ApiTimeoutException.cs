using System;
using System.Collections.Generic;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    /// <summary>
    /// This means the server is taking longer than usual to respond or is simply not replying
    /// </summary>
    public class ApiTimeoutException : ApiException
    {
        /// <summary>
        /// The casts fix which base overload applies; a timeout gets no reply, so both stay null.
        /// </summary>
        public ApiTimeoutException(string message) : base(message, (string)null, (List<ApiHeader>)null)
        { }

        public ApiTimeoutException(string message, Exception inner) : base(message, inner, (string)null, (List<ApiHeader>)null)
        { }
    }
}
