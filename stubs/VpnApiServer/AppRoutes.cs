// Stand-in for the app's account site and services: sign-in/sign-up pages, code exchange, subscription check (always unpaid), analytics.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace VpnApiStandIn
{
    public partial class VpnApiServer
    {
        // Sign-in codes not yet exchanged: code -> username.
        private readonly ConcurrentDictionary<string, string> _signInCodes = new();

        /// <summary>
        /// The pages end, on valid credentials, in the redirect to http://localhost/sso?code=...&amp;scope=openid that the
        /// app's browser window catches; the app then exchanges the code at /oauth/token.
        /// </summary>
        static partial void AddAppRoutes(VpnApiServer server, Dictionary<string, Handler> routes)
        {
            routes["GET /signin"] = c => Page(c, "Sign in", "/signin", null, false);
            routes["POST /signin"] = server.SignIn;
            routes["GET /signup"] = c => Page(c, "Sign up", "/signup", null, true);
            routes["POST /signup"] = server.SignUp;
            routes["POST /oauth/token"] = server.ExchangeCode;
            routes["GET /subscription"] = server.Subscription;
            routes["POST /track"] = Track;
            routes["POST /notify"] = c => WriteJson(c, 200, "OK");
            foreach (string page in new[] { "tos", "privacy", "support" })
                routes["GET /" + page] = c => Html(c, 200, $"<h1>RalraNex {page}</h1>");
        }

        private Task SignIn(HttpListenerContext context)
        {
            NameValueCollection form = ReadForm(context);
            JsonNode user = FindUser(form["username"]);
            if (user == null || Text(user, "password") != form["password"])
                return Page(context, "Sign in", "/signin", "Wrong email or password.", false);
            return RedirectWithCode(context, Text(user, "username"));
        }

        /// <summary>
        /// Adds the account to the data in memory, without a subscription, so the VPN API's login knows it too.
        /// </summary>
        private Task SignUp(HttpListenerContext context)
        {
            NameValueCollection form = ReadForm(context);
            string email = form["username"]?.Trim(), password = form["password"];
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || FindUser(email) != null)
                return Page(context, "Sign up", "/signup", "Enter a new email and a password.", true);

            lock (Data)
            {
                Data["users"].AsArray().Add(new JsonObject
                {
                    ["username"] = email, ["password"] = password, ["email"] = email,
                    ["vpnUsername"] = "vpn-" + email.Split('@')[0], ["vpnPassword"] = RandomNumberGenerator.GetHexString(16, true),
                    ["accountType"] = "free", ["subscriptionExpires"] = DateTime.UtcNow.ToString("yyyy-MM-dd")
                });
            }
            return RedirectWithCode(context, email);
        }

        private Task RedirectWithCode(HttpListenerContext context, string username)
        {
            string code = RandomNumberGenerator.GetHexString(32, true);
            _signInCodes[code] = username;
            // The browser goes on by itself, as after a sign-in form's script: the app's WebBrowser raises
            // Navigating for that, not for an HTTP redirect.
            string url = "http://localhost/sso?code=" + code + "&scope=openid";
            return Html(context, 200, $"<meta http-equiv=\"refresh\" content=\"0;url={url}\"><a href=\"{url}\">Continue</a>");
        }

        /// <summary>
        /// A code is good once. The answer hands on the credentials the VPN API's login takes (the account's
        /// username and password) as the app's VPN credentials, with the name before the '@' as nickname.
        /// </summary>
        private Task ExchangeCode(HttpListenerContext context)
        {
            NameValueCollection form = ReadForm(context);
            if (form["grant_type"] != "authorization_code" || form["code"] == null || !_signInCodes.TryRemove(form["code"], out string username))
                return Error(context, 400, "invalid_grant", "The code is not known or was used.");

            JsonNode user = FindUser(username);
            Dictionary<string, object> answer = IssueTokens(username);
            answer["vpn_username"] = Text(user, "username");
            answer["vpn_password"] = Text(user, "password");
            answer["nickname"] = username.Split('@')[0];
            return WriteJson(context, 200, answer);
        }

        /// <summary>
        /// Billing stand-in: every signed-in account is answered as not subscribed.
        /// </summary>
        private async Task Subscription(HttpListenerContext context)
        {
            if (await Authorize(context) != null)
                await WriteJson(context, 200, new Dictionary<string, object> { ["status"] = "inactive", ["subscription_type"] = "0" });
        }

        /// <summary>
        /// Accepts a track call (form field "data": base64 JSON with "event") and logs the event.
        /// </summary>
        private static Task Track(HttpListenerContext context)
        {
            try
            {
                JsonNode data = JsonNode.Parse(Convert.FromBase64String(ReadForm(context)["data"] ?? ""));
                Console.WriteLine("analytics: " + Text(data, "event"));
                return WriteJson(context, 200, 1);
            }
            catch (FormatException)
            {
                return WriteJson(context, 400, 0);
            }
        }

        private static NameValueCollection ReadForm(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            return HttpUtility.ParseQueryString(reader.ReadToEnd());
        }

        private static Task Page(HttpListenerContext context, string title, string action, string error, bool canCancel)
            => Html(context, 200, $"<h1>{title}</h1><p style=\"color:red\">{HttpUtility.HtmlEncode(error)}</p>"
                + $"<form method=\"post\" action=\"{action}\"><p><input name=\"username\" placeholder=\"Email\"></p>"
                + "<p><input name=\"password\" type=\"password\" placeholder=\"Password\"></p>"
                + $"<p><button type=\"submit\">{title}</button>{(canCancel ? " <a href=\"/signup?deny=1\">Cancel</a>" : "")}</p></form>");

        private static Task Html(HttpListenerContext context, int status, string body)
            => Send(context, status, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>RalraNex</title></head><body>" + body + "</body></html>");
    }
}
