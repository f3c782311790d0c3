/*
 * Reports a message to Bugsnag under the configured nickname, and Base64-encodes text as UTF-8.
 */
using System;
using System.Configuration;
using System.Text;
using Bugsnag.Clients;

namespace RalraNex
{
    public static class BugsnagNotification
    {
        public static void SendNotification(string message)
        {
            string nickname = ConfigurationManager.AppSettings["nickname"].ToString();

            // The configured nickname becomes the user id, and the other two user fields stay
            // empty.
            WPFClient.Config.SetUser(nickname, "", "");
            WPFClient.NotifyAsync(new ApplicationException(message));
        }

        public static string EncodeBase64(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // Example: "hi" becomes the bytes 0x68 0x69, which encode as "aGk=".
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
