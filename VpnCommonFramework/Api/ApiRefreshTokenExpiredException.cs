/*
 * Exception for an API call whose refresh token has expired, carrying the response body and
 * headers from ApiException.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiRefreshTokenExpiredException : ApiException
    {
        /// <summary>
        /// The base call gets message and response only, so Headers is filled in here after it.
        /// </summary>
        public ApiRefreshTokenExpiredException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, response)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiRefreshTokenExpiredException(string message, Exception inner, string response = null,
            System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, inner, response)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
