// Stand-in for the VPN provider's API (login and tokens, server list, IP geolocation), serving data.json on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace VpnApiStandIn
{
    public partial class VpnApiServer : IDisposable
    {
        public delegate Task Handler(HttpListenerContext context);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Handler> _routes = new Dictionary<string, Handler>();

        // Issued tokens: token -> (username, expiry).
        private readonly ConcurrentDictionary<string, (string User, DateTimeOffset Expires)> _accessTokens = new(), _refreshTokens = new();

        public JsonObject Data { get; }
        public int Port { get; }

        /// <summary>
        /// Lets the application's own endpoints join the route table (AppRoutes.cs).
        /// </summary>
        static partial void AddAppRoutes(VpnApiServer server, Dictionary<string, Handler> routes);

        public static async Task Main(string[] args)
        {
            using VpnApiServer server = Start(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5080, args.Length > 1 ? args[1] : null);
            Console.WriteLine($"VPN API stand-in listening on http://127.0.0.1:{server.Port}/");
            var stop = new TaskCompletionSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.TrySetResult();
            await stop.Task;
        }

        /// <summary>
        /// Starts serving on 127.0.0.1:port the data file given, else the one named by VPNAPI_DATA, else data.json beside the program.
        /// </summary>
        public static VpnApiServer Start(int port, string dataPath = null)
        {
            var server = new VpnApiServer(port, dataPath ?? Environment.GetEnvironmentVariable("VPNAPI_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            server._listener.Start();
            _ = server.ListenAsync();
            return server;
        }

        private VpnApiServer(int port, string dataPath)
        {
            Port = port;
            Data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");

            _routes["POST /v1/login"] = Login;
            _routes["POST /v1/token/refresh"] = RefreshToken;
            _routes["GET /v1/servers"] = Servers;
            _routes["GET /v1/geo"] = Geo;
            AddAppRoutes(this, _routes);
        }

        public void Dispose() => _listener.Close();

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(async () =>
                {
                    try
                    {
                        string key = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.TrimEnd('/');
                        await (_routes.TryGetValue(key, out Handler handler) ? handler(context) : Error(context, 404, "not_found", "No such endpoint."));
                    }
                    catch (Exception x)
                    {
                        Console.Error.WriteLine(x);
                        try { await Error(context, 500, "server_error", x.Message); } catch (Exception) { }
                    }
                });
            }
        }

        private async Task Login(HttpListenerContext context)
        {
            JsonObject body = ReadJson(context);
            string apiKey = Text(body, "api_key"), username = Text(body, "username"), password = Text(body, "password");

            if (apiKey == null || username == null || password == null)
            {
                await Error(context, 400, "missing_parameter", "api_key, username and password are required.");
                return;
            }

            if (!Items("apiKeys").Any(k => Text(k, "key") == apiKey && Text(k, "authToken") == Text(body, "auth_token")))
            {
                await Error(context, 401, "invalid_api_key", "The API key or application token is not known.");
                return;
            }

            JsonNode user = FindUser(username);
            if (user == null || Text(user, "password") != password)
            {
                await Error(context, 401, "invalid_credentials", "Wrong username or password.");
                return;
            }

            var expires = DateTimeOffset.Parse(Text(user, "subscriptionExpires"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            // Account type codes: 0 free, 1 trial, 2 paid, 3 expired.
            int accountType = expires < DateTimeOffset.UtcNow ? 3 : Text(user, "accountType") switch { "paid" => 2, "trial" => 1, _ => 0 };

            var answer = IssueTokens(Text(user, "username"));
            answer["account_type"] = accountType;
            answer["account_expires"] = expires.ToUnixTimeSeconds();
            answer["email"] = Text(user, "email");
            answer["vpn_username"] = Text(user, "vpnUsername");
            answer["vpn_password"] = Text(user, "vpnPassword");
            await WriteJson(context, 200, answer);
        }

        private async Task RefreshToken(HttpListenerContext context)
        {
            string token = Text(ReadJson(context), "refresh_token");

            if (token == null || !_refreshTokens.TryRemove(token, out var issued))
            {
                await Error(context, 401, "refresh_token_invalid", "The refresh token is not known.");
            }
            else if (issued.Expires < DateTimeOffset.UtcNow)
            {
                await Error(context, 401, "refresh_token_expired", "The refresh token expired; log in again.");
            }
            else
            {
                await WriteJson(context, 200, IssueTokens(issued.User));
            }
        }

        private async Task Servers(HttpListenerContext context)
        {
            if (await Authorize(context) == null)
            {
                return;
            }

            await WriteJson(context, 200, new Dictionary<string, object>
            {
                ["servers"] = Items("servers").Select(s => new Dictionary<string, object>
                {
                    ["hostname"] = Text(s, "hostname"),
                    ["ip"] = Text(s, "ip"),
                    ["port"] = (int)s["port"],
                    ["protocol"] = Text(s, "protocol"),
                    ["type"] = Text(s, "type"),
                    ["cipher"] = Text(s, "cipher"),
                    ["preshared_key"] = Text(s, "presharedKey"),
                    ["capacity"] = (int)s["capacity"],
                    ["city"] = Text(s, "city"),
                    ["country_code"] = Text(s, "countryCode"),
                    ["latitude"] = (double)s["latitude"],
                    ["longitude"] = (double)s["longitude"]
                }).ToList()
            });
        }

        /// <summary>
        /// Answers the caller's address with the location of the data's first network holding it.
        /// </summary>
        private async Task Geo(HttpListenerContext context)
        {
            IPAddress address = context.Request.RemoteEndPoint.Address;
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            JsonNode place = Items("geo").FirstOrDefault(g => InNetwork(address, Text(g, "network")));
            if (place == null)
            {
                await Error(context, 404, "not_found", "No location is known for " + address + ".");
                return;
            }

            await WriteJson(context, 200, new Dictionary<string, object>
            {
                ["ip"] = address.ToString(),
                ["location"] = new Dictionary<string, object>
                {
                    ["city"] = Text(place, "city"),
                    ["country_code"] = Text(place, "countryCode"),
                    ["latitude"] = (double)place["latitude"],
                    ["longitude"] = (double)place["longitude"]
                }
            });
        }

        /// <summary>
        /// The user a valid bearer token stands for; otherwise answers 401 and gives null.
        /// </summary>
        public async Task<JsonNode> Authorize(HttpListenerContext context)
        {
            string header = context.Request.Headers["Authorization"];
            string token = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;

            if (token == null || !_accessTokens.TryGetValue(token, out var issued))
            {
                await Error(context, 401, "access_token_invalid", "The access token is not known.");
                return null;
            }

            if (issued.Expires < DateTimeOffset.UtcNow)
            {
                await Error(context, 401, "access_token_expired", "The access token expired.");
                return null;
            }

            return FindUser(issued.User);
        }

        /// <summary>
        /// Makes an issued access token expire now, as the lifetime running out would.
        /// </summary>
        public void ExpireAccessToken(string token)
        {
            if (_accessTokens.TryGetValue(token, out var issued))
            {
                _accessTokens[token] = (issued.User, DateTimeOffset.UtcNow.AddSeconds(-1));
            }
        }

        public JsonNode FindUser(string username)
            => Items("users").FirstOrDefault(u => string.Equals(Text(u, "username"), username, StringComparison.OrdinalIgnoreCase));

        private Dictionary<string, object> IssueTokens(string username)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow, accessExpires = now.AddSeconds((int)Data["accessTokenLifetime"]), refreshExpires = now.AddSeconds((int)Data["refreshTokenLifetime"]);
            string access = RandomNumberGenerator.GetHexString(40, true), refresh = RandomNumberGenerator.GetHexString(40, true);
            _accessTokens[access] = (username, accessExpires);
            _refreshTokens[refresh] = (username, refreshExpires);

            return new Dictionary<string, object>
            {
                ["access_token"] = access,
                ["refresh_token"] = refresh,
                ["access_token_expires"] = accessExpires.ToUnixTimeSeconds(),
                ["refresh_token_expires"] = refreshExpires.ToUnixTimeSeconds()
            };
        }

        private IEnumerable<JsonNode> Items(string name) => Data[name]?.AsArray() ?? Enumerable.Empty<JsonNode>();

        public static string Text(JsonNode node, string name) => node?[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;

        private static bool InNetwork(IPAddress address, string network)
        {
            string[] parts = network.Split('/');
            byte[] prefix = IPAddress.Parse(parts[0]).GetAddressBytes(), bytes = address.GetAddressBytes();
            int bits = int.Parse(parts[1], CultureInfo.InvariantCulture);

            return bytes.Length == prefix.Length && bytes.Select((b, i) => (0xFF00 >> Math.Clamp(bits - 8 * i, 0, 8)) & 0xFF & (b ^ prefix[i])).All(d => d == 0);
        }

        public static JsonObject ReadJson(HttpListenerContext context)
        {
            try
            {
                return JsonNode.Parse(context.Request.InputStream) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }

        public static Task Error(HttpListenerContext context, int status, string error, string message)
            => WriteJson(context, status, new Dictionary<string, object> { ["error"] = error, ["message"] = message });

        public static Task WriteJson(HttpListenerContext context, int status, object body)
            => Send(context, status, "application/json", JsonSerializer.Serialize(body));

        public static async Task Send(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }
}
