// Stand-in for openvpn.exe: reads the config the SDK wrote (--config <file>), plays the server's side from the VPN API
// stand-in's data.json (file in env var VPNAPI_DATA, else data.json next to this executable): the `remote` line (and the
// scramble key) must name one of its OpenVPN servers, the auth-user-pass file one of its users' vpnUsername/vpnPassword,
// a user whose subscription has not expired.
// Prints OpenVPN's lines and then runs until it is ended.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace OpenVpnStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string configPath = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault();
            if (configPath == null || !File.Exists(configPath))
            {
                Console.WriteLine("Options error: --config fails with '" + configPath + "': No such file or directory");
                return 1;
            }

            // "option arg..." lines; a quoted argument is a path written with doubled backslashes.
            string Option(string name) => File.ReadAllLines(configPath).Select(l => l.Trim())
                .Where(l => l.StartsWith(name + " ")).Select(l => l.Substring(name.Length + 1).Trim()).LastOrDefault();
            string Unquote(string value) => value?.Trim('"').Replace(@"\\", @"\");

            Console.WriteLine("OpenVPN stand-in, config " + configPath);
            string dataPath = Environment.GetEnvironmentVariable("VPNAPI_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            JsonNode data = JsonNode.Parse(File.ReadAllText(dataPath));

            string[] remote = (Option("remote") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (remote.Length < 3)
            {
                Console.WriteLine("Options error: no usable remote");
                return 1;
            }

            Console.WriteLine($"TCP/UDP: Preserving recently used remote address: [AF_INET]{remote[0]}:{remote[1]}");
            JsonNode server = data["servers"].AsArray().FirstOrDefault(s =>
                (string)s["ip"] == remote[0] && ((int)s["port"]).ToString() == remote[1] && (string)s["protocol"] == remote[2] && (string)s["type"] != "ikev2");
            string scramble = (string)server?["type"] == "openvpn_scramble" ? "obfuscate " + (string)server["presharedKey"] : null;
            if (server == null || Option("scramble") != scramble)
            {
                Console.WriteLine("TLS Error: TLS key negotiation failed to occur within 60 seconds (check your network connectivity)");
                Console.WriteLine("SIGTERM[soft,tls-error] received, process exiting");
                return 1;
            }

            Console.WriteLine($"Peer Connection Initiated with [AF_INET]{remote[0]}:{remote[1]}");
            string authPath = Unquote(Option("auth-user-pass"));
            string[] credentials = authPath != null && File.Exists(authPath) ? File.ReadAllLines(authPath) : new string[0];
            if (credentials.Length < 2 || !data["users"].AsArray().Any(u => (string)u["vpnUsername"] == credentials[0] && (string)u["vpnPassword"] == credentials[1]
                && DateTime.Parse((string)u["subscriptionExpires"], CultureInfo.InvariantCulture) >= DateTime.UtcNow.Date))
            {
                Console.WriteLine("AUTH: Received control message: AUTH_FAILED");
                Console.WriteLine("SIGTERM[soft,auth-failure] received, process exiting");
                return 1;
            }

            Console.WriteLine("Initialization Sequence Completed");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
