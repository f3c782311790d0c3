/*
 * Exception for an API call that failed authentication, keeping the response body and headers from
 * ApiException.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiAuthenticationException : ApiException
    {
        /// <summary>
        /// Only message and response reach the base constructor, so the headers are stored here
        /// afterwards.
        /// </summary>
        public ApiAuthenticationException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null) : base(message, response)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiAuthenticationException(string message, Exception inner, string response = null,
            System.Collections.Generic.List<ApiHeader> headers = null) : base(message, inner, response)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
