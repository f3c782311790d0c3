/*
 * Exception for an API call whose access token has expired, carrying the response body and headers
 * through ApiException.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiAccessTokenExpiredException : ApiException
    {
        /// <summary>
        /// The base call receives no headers, so Headers is assigned in the body after it runs.
        /// </summary>
        public ApiAccessTokenExpiredException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, response)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiAccessTokenExpiredException(string message, Exception inner, string response = null,
            System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, inner, response)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
