/*
 * Exception for an API call that returned no content, with optional response body and headers.
 */
using System;
using VpnCommonFramework.Common;

namespace VpnCommonFramework.Api
{
    public class ApiNoContentException : ApiException
    {
        /// <summary>
        /// Only the message goes to the base constructor, so both ResponseBody and Headers are set
        /// in this body.
        /// </summary>
        public ApiNoContentException(string message, string response = null, System.Collections.Generic.List<ApiHeader> headers = null) : base(message)
        {
            ResponseBody = response;
            Headers = headers;
        }

        public ApiNoContentException(string message, Exception inner, string response = null,
            System.Collections.Generic.List<ApiHeader> headers = null) : base(message, inner)
        {
            ResponseBody = response;
            Headers = headers;
        }
    }
}
