using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Configuration;

namespace RalraNex
{
    /// <summary>
    /// The account server's calls and the app settings they fill. Each value is saved to the exe config
    /// and the appSettings section refreshed, so the AppSettings reads that follow see it.
    /// </summary>
    public class APICommon
    {
        /// <summary>
        /// The access token of the last code exchange; the subscription check sends it.
        /// </summary>
        static string accessToken;

        /// <summary>
        /// Exchanges the sign-in code for the account's token, saving the VPN credentials and the nickname
        /// it carries. Returns the answer's JSON, or null when the exchange failed.
        /// </summary>
        public string GetTokenJSON(string endpoint, string code)
        {
            RestRequest request = new RestRequest(Method.POST);
            request.AddParameter("grant_type", "authorization_code");
            request.AddParameter("code", code);
            IRestResponse response = new RestClient(endpoint).Execute(request);
            if (!response.IsSuccessful)
            {
                BugsnagNotification.SendNotification("[GetTokenJSON] - " + (int)response.StatusCode + " " + response.ErrorMessage);
                return null;
            }
            JObject token = JObject.Parse(response.Content);
            accessToken = (string)token["access_token"];
            Save(("vpn_username", (string)token["vpn_username"]), ("vpn_password", (string)token["vpn_password"]), ("nickname", (string)token["nickname"]));
            return response.Content;
        }

        /// <summary>
        /// Asks for the account's subscription and saves its subscription_type. Returns the status, to be
        /// compared with the ValidSubscription setting; "Error" when the server refused or answered
        /// nonsense; null when no answer came.
        /// </summary>
        public string GetSubscriptionStatus(string endpoint)
        {
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            IRestResponse response = new RestClient(endpoint).Execute(request);
            if (response.ResponseStatus != ResponseStatus.Completed)
                return null;
            if (!response.IsSuccessful)
                return "Error";
            try
            {
                JObject answer = JObject.Parse(response.Content);
                Save(("subscription_type", (string)answer["subscription_type"] ?? "0"));
                return (string)answer["status"];
            }
            catch (Exception)
            {
                return "Error";
            }
        }

        /// <summary>
        /// info holds the protocol ("IKEv2" or "OpenVPN"), the OpenVPN transport ("TCP", "UDP" or empty)
        /// and scramble ("1" or "0"); a null entry keeps its saved value.
        /// </summary>
        public void SaveProtocol(string[] info)
        {
            Save(("protocol", info[0]), ("protocolType", info[1]), ("scramble", info[2]));
        }

        /// <summary>
        /// The location to connect to at the next start; empty means best available.
        /// </summary>
        public void SaveConnectedTo(string id)
        {
            Save(("ConnectedTo", id));
        }

        /// <summary>
        /// Forgets the account: its token, credentials, nickname, subscription and last location. The
        /// protocol choice stays.
        /// </summary>
        public void logOut()
        {
            accessToken = null;
            Save(("vpn_username", ""), ("vpn_password", ""), ("nickname", ""), ("subscription_type", ""), ("ConnectedTo", ""));
        }

        static void Save(params (string key, string value)[] settings)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var (key, value) in settings)
            {
                if (value != null)
                    config.AppSettings.Settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
        }
    }
}
