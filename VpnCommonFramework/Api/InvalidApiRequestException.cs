/*
 * Thrown by ApiRequestBuilder.GetResult when the builder has no endpoint name.
 */
using System;

namespace VpnCommonFramework.Api
{
    public class InvalidApiRequestException : Exception
    {
        public InvalidApiRequestException()
        {

        }
    }
}
