/*
 * Base exception for API failures; alongside the message and optional inner exception it keeps the
 * raw response body and the response headers, each null when not given.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiException : Exception
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly can change these after construction.
        /// </summary>
        public string ResponseBody { get; internal set; }
        public System.Collections.Generic.List<ApiHeader> Headers { get; internal set; }

        public ApiException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiException(string message, Exception inner, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, inner)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
