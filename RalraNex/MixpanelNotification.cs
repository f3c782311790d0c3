using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Configuration;
using System.Text;

namespace RalraNex
{
    /// <summary>
    /// Sends the app's events to the analytics endpoint (setting "mixpanelEndPoint") as a track call: a
    /// form field "data" holding the event and its properties as base64 JSON, with the project token
    /// ("mixpanelToken") and the nickname as the user. Sending runs in the background and a failure only
    /// goes to the console, so analytics never holds up the app.
    /// </summary>
    public static class MixpanelNotification
    {
        public static void SendNotification(string eventName)
        {
            Send(eventName, new JObject());
        }

        /// <summary>
        /// Connect events also carry the protocol the connection is made with.
        /// </summary>
        public static void SendConnectNotification(string eventName)
        {
            Send(eventName, new JObject
            {
                ["protocol"] = ConfigurationManager.AppSettings["protocol"],
                ["protocolType"] = ConfigurationManager.AppSettings["protocolType"],
                ["scramble"] = ConfigurationManager.AppSettings["scramble"]
            });
        }

        static void Send(string eventName, JObject properties)
        {
            properties["token"] = ConfigurationManager.AppSettings["mixpanelToken"];
            properties["distinct_id"] = ConfigurationManager.AppSettings["nickname"];
            properties["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string data = new JObject { ["event"] = eventName, ["properties"] = properties }.ToString(Formatting.None);

            RestRequest request = new RestRequest(Method.POST);
            request.AddParameter("data", Convert.ToBase64String(Encoding.UTF8.GetBytes(data)));
            new RestClient(ConfigurationManager.AppSettings["mixpanelEndPoint"]).ExecuteAsync(request).ContinueWith(sent =>
            {
                if (sent.IsFaulted || !sent.Result.IsSuccessful)
                    Console.WriteLine("Analytics event not sent: " + eventName);
            });
        }
    }
}
