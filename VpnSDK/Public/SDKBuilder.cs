/*
 * Gathers the SDK settings into one SdkConfiguration through chained setters, then passes that
 * object to VpnSDKWhitelabel on Create.
 */
using VpnSDK.Public.Interfaces;
using VpnSDK.Whitelabel;

namespace VpnSDK.Public
{
    public class SDKBuilder
    {
        private readonly SdkConfiguration _configuration = new SdkConfiguration();

        /// <summary>
        /// ApiKey, AuthenticationToken and ApplicationName are sent in the JSON body of each
        /// v1/login request from ApiManager.
        /// </summary>
        public SDKBuilder SetApiKey(string apiKey)
        {
            _configuration.ApiKey = apiKey;
            return this;
        }

        /// <summary>
        /// FirewallManager.Initialize also gives this name to the FFPSharp filtering engine.
        /// </summary>
        public SDKBuilder SetApplicationName(string applicationName)
        {
            _configuration.ApplicationName = applicationName;
            return this;
        }

        public SDKBuilder SetAuthenticationToken(string authenticationToken)
        {
            _configuration.AuthenticationToken = authenticationToken;
            return this;
        }

        public SDKBuilder SetLogFilesPath(string logFilesPath)
        {
            _configuration.LogFilesPath = logFilesPath;
            return this;
        }

        /// <summary>
        /// VpnConnectionManager reads these file names, directories and TAP name and description
        /// when it starts OpenVPN and when it looks for the adapter.
        /// </summary>
        public SDKBuilder SetOpenVpnConfiguration(OpenVpnConfiguration openVpnConfiguration)
        {
            _configuration.OpenVpnConfiguration = openVpnConfiguration;
            return this;
        }

        public SDKBuilder SetRasConfiguration(RasConfiguration rasConfiguration)
        {
            _configuration.RasConfiguration = rasConfiguration;
            return this;
        }

        public ISDK Create() => new VpnSDKWhitelabel(_configuration);
    }
}
