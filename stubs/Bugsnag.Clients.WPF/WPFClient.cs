// Stand-in for the old Bugsnag WPF client (Bugsnag.Clients.WPFClient, not served): hands on to the served Bugsnag package's Client.
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace Bugsnag.Clients
{
    /// <summary>
    /// One Bugsnag client for the app, made on the first report from the app settings "BugsnagApiKey" and
    /// "BugsnagEndPoint" (where reports are sent). Each report carries the user last given to Config.SetUser.
    /// </summary>
    public static class WPFClient
    {
        public static readonly WPFConfig Config = new WPFConfig();

        static readonly Lazy<Client> client = new Lazy<Client>(() =>
        {
            var c = new Client(new Configuration(ConfigurationManager.AppSettings["BugsnagApiKey"])
            {
                Endpoint = new Uri(ConfigurationManager.AppSettings["BugsnagEndPoint"]),
                AutoCaptureSessions = false
            });
            c.BeforeNotify(report => report.Event.User = Config.User);
            return c;
        });

        public static Task NotifyAsync(Exception exception) => Task.Run(() => client.Value.Notify(exception));
    }

    public class WPFConfig
    {
        internal Payload.User User { get; private set; }

        public void SetUser(string id, string email, string name)
        {
            User = new Payload.User { Id = id, Email = email, Name = name };
        }
    }
}
