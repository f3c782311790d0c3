/*
 * Collects the parts of an API call through chained calls and hands them to a new ApiRequest in
 * GetResult, which refuses to build without an endpoint name. Each setter or adder returns the
 * builder itself, so calls can be strung together in any order before GetResult.
 */
using System;
using System.Collections.Generic;
using VpnCommonFramework.Utils;

namespace VpnCommonFramework.Api
{
    public class ApiRequestBuilder
    {
        /// <summary>
        /// Left unset, these fields keep the first enum member, so a request defaults to GET with
        /// JSON format.
        /// </summary>
        private RequestType _requestType;
        private RequestFormat _requestFormat;

        private Dictionary<string, object> _requestParameters;
        private Dictionary<string, string> _urlParameters;
        private Dictionary<string, string> _headerParameters;

        private string _apiEndpointName = string.Empty;

        public ApiRequestBuilder()
        {
            _requestParameters = new Dictionary<string, object>();
            _urlParameters = new Dictionary<string, string>();
            _headerParameters = new Dictionary<string, string>();
        }

        public ApiRequestBuilder SetEndpoint(string apiEndpointName)
        {
            // Leading slashes are stripped, so "/servers" is stored as "servers" and "/" becomes
            // empty, which IsValid rejects; a null name throws here.
            _apiEndpointName = apiEndpointName.TrimStart('/');

            return this;
        }

        public ApiRequestBuilder SetRequestType(RequestType requestType)
        {
            _requestType = requestType;
            return this;
        }

        public ApiRequestBuilder SetRequestFormat(RequestFormat requestFormat)
        {
            _requestFormat = requestFormat;
            return this;
        }

        public ApiRequestBuilder AddUrlParameter(string parameterName, string parameterValue)
        {
            _urlParameters.Add(parameterName, parameterValue);
            return this;
        }

        public ApiRequestBuilder AddHeaderParameter(string parameterName, string parameterValue)
        {
            _headerParameters.Add(parameterName, parameterValue);
            return this;
        }

        public ApiRequestBuilder AddAuthorizationBearerHeaderParameter(string bearerToken)
        {
            // With token abc the header value is "Bearer abc"; adding it twice throws, since the
            // header dictionary already holds Authorization.
            AddHeaderParameter("Authorization", string.Format("Bearer {0}", bearerToken));
            return this;
        }

        public ApiRequestBuilder AddBodyParameter(string parameterName, string parameterValue)
        {
            _requestParameters.Add(parameterName, parameterValue);
            return this;
        }

        public ApiRequestBuilder AddBodyParameter(string parameterName, int parameterValue)
        {
            _requestParameters.Add(parameterName, parameterValue);
            return this;
        }

        public ApiRequestBuilder AddBodyParameter(string parameterName, object parameterValue)
        {
            _requestParameters.Add(parameterName, parameterValue);
            return this;
        }

        public ApiRequestBuilder AddOperatingSystemBodyParameter()
        {
            AddOperatingSystemBodyParameter("os");
            return this;
        }

        public ApiRequestBuilder AddOperatingSystemBodyParameter(string parameterName)
        {
            // The value joins WindowsVersionUtil's full OS name with Environment.OSVersion in
            // parentheses and goes through the string overload, so reusing a parameter name
            // throws.
            AddBodyParameter(parameterName, string.Format("{0} ({1})", WindowsVersionUtil.GetOperatingSystemFullName(), Environment.OSVersion));
            return this;
        }

        public bool IsValid()
        {
            // Only the endpoint name is checked; whitespace-only names pass, and a request with no
            // parameters is valid.
            if (string.IsNullOrEmpty(_apiEndpointName))
            {
                return false;
            }

            return true;
        }

        public ApiRequest GetResult()
        {
            if (!IsValid())
            {
                throw new InvalidApiRequestException();
            }

            // The request receives the builder's own dictionaries, not copies, so later Add calls
            // on this builder also change any request it has already returned.
            return new ApiRequest()
            {
                ApiEndpointName = _apiEndpointName,
                RequestFormat = _requestFormat,
                RequestType = _requestType,
                RequestParameters = _requestParameters,
                UrlParameters = _urlParameters,
                HeaderParameters = _headerParameters
            };
        }
    }
}
