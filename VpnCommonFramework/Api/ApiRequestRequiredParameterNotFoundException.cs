/*
 * Exception for a request missing a parameter the API requires, holding the response body and
 * headers as ApiException does.
 */
using System;
using System.Collections.Generic;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiRequestRequiredParameterNotFoundException : ApiException
    {
        /// <summary>
        /// Headers are not forwarded to the base constructor, so this body sets them once the base
        /// call finishes.
        /// </summary>
        public ApiRequestRequiredParameterNotFoundException(string message, string response = null, List<ApiHeader> headers = null)
            : base(message, response)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiRequestRequiredParameterNotFoundException(string message, Exception inner, string response = null, List<ApiHeader> headers = null)
            : base(message, inner, response)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
