/*
 * Exception for an API call rejected because of its key, holding the response body and headers
 * from ApiException.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiKeyInvalidException : ApiException
    {
        /// <summary>
        /// Headers are not passed to the base call, so they are assigned here once it returns.
        /// </summary>
        public ApiKeyInvalidException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, response)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiKeyInvalidException(string message, Exception inner, string response = null, System.Collections.Generic.List<ApiHeader> headers = null)
            : base(message, inner, response)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
