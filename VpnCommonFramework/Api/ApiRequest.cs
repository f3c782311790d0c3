/*
 * Describes one API call: its method, body format, endpoint name and three dictionaries for URL,
 * header and body parameters; ApiRequestBuilder fills one in through the dictionary properties.
 */
using System.Collections.Generic;

namespace VpnCommonFramework.Api
{
    public enum RequestType
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }

    public enum RequestFormat
    {
        JSON
    }

    public class ApiRequest
    {
        private Dictionary<string, object> _requestParameters = new Dictionary<string, object>();
        private Dictionary<string, string> _urlParameters = new Dictionary<string, string>();
        private Dictionary<string, string> _headerParameters = new Dictionary<string, string>();

        /// <summary>
        /// Each Add method uses Dictionary.Add, so adding a name that is already present throws
        /// ArgumentException instead of replacing the value.
        /// </summary>
        public void AddUrlParameter(string parameterName, string parameterValue)
        {
            _urlParameters.Add(parameterName, parameterValue);
        }

        public void AddBodyParameter(string parameterName, object parameterValue)
        {
            _requestParameters.Add(parameterName, parameterValue);
        }

        public void AddHeaderParameter(string parameterName, string parameterValue)
        {
            _headerParameters.Add(parameterName, parameterValue);
        }

        /// <summary>
        /// These setters replace the whole dictionary, so entries added earlier through the Add
        /// methods are dropped; assigning null makes later Add calls throw.
        /// </summary>
        public Dictionary<string, string> HeaderParameters { get => _headerParameters; set => _headerParameters = value; }
        public Dictionary<string, object> RequestParameters { get => _requestParameters; set => _requestParameters = value; }
        public Dictionary<string, string> UrlParameters { get => _urlParameters; set => _urlParameters = value; }

        public RequestType RequestType { get; set; }
        public RequestFormat RequestFormat { get; set; }
        public string ApiEndpointName { get; set; }
    }
}
