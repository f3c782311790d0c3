/*
 * Keeps one session with the VPN API over a shared HttpClient. LoginAsync stores the user and its
 * tokens. RefreshLocationsAsync turns the server list into the two location lists and a map from
 * each location Id to its cities, and GetServer looks a location up in that map to pick a server.
 * Calls that need the session go through SendAuthorizedAsync, which refreshes an expired access
 * token once. Every call ends in SendAsync, which turns HTTP failures and the API's error codes
 * into typed exceptions. Login must succeed before a refresh, and GetServer finds nothing until a
 * refresh has finished.
 */
using DynamicData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VpnCommonFramework;
using VpnCommonFramework.Api;
using VpnCommonFramework.Api.Utils;
using VpnCommonFramework.Api.WhitelabelVpn.Entities;
using VpnCommonFramework.Common;
using VpnCommonFramework.Extensions;
using VpnCommonFramework.Vpn;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using VpnSDK.Whitelabel.Entity;

namespace VpnSDK.Whitelabel.BusinessLogic
{
    /// <summary>
    /// Talks to the VPN API: the login, the server list behind the location lists, the server choice and the caller's position.
    /// </summary>
    internal class ApiManager
    {
        private readonly Logger _logger;
        private readonly SdkConfiguration _configuration;
        private readonly HttpClient _http;
        /// <summary>
        /// One entry per city after the best-available entry; replaced as a whole on each refresh.
        /// </summary>
        private readonly SourceList<ILocation> _regions = new SourceList<ILocation>();
        /// <summary>
        /// The best-available entry, followed by one entry per country.
        /// </summary>
        private readonly SourceList<ILocation> _locations = new SourceList<ILocation>();
        /// <summary>
        /// A single instance kept across refreshes, so the same object heads both lists and its Id
        /// keys every city in _areas.
        /// </summary>
        private readonly BestAvailableEntity _bestAvailable = new BestAvailableEntity();

        // The cities each location Id of the lists stands for.
        private Dictionary<string, List<City>> _areas = new Dictionary<string, List<City>>();
        /// <summary>
        /// Null until LoginAsync succeeds; SendAuthorizedAsync reads its tokens and refreshes them
        /// in place.
        /// </summary>
        private WhitelabelUser _user;

        private ApiManager(Logger logger, SdkConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            // Endpoints are relative paths such as v1/login, resolved against this base address. A
            // request that takes longer than 30 seconds becomes ApiTimeoutException in SendAsync.
            _http = new HttpClient { BaseAddress = configuration.ApiBaseAddress, Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Uses the given logging configuration's factory when there is one, otherwise the global
        /// NLog factory.
        /// </summary>
        internal static ApiManager Create(LoggingConfiguration loggingConfiguration, SdkConfiguration configuration)
            => new ApiManager((loggingConfiguration?.LogFactory ?? LogManager.LogFactory).GetLogger(nameof(ApiManager)), configuration);

        internal SourceList<ILocation> GetRegionsList() => _regions;

        internal SourceList<ILocation> GetLocationsList() => _locations;

        internal async Task<IUser> LoginAsync(string username, string password)
        {
            // Login sends no bearer token: the configured key, token and application name go in
            // the JSON body together with the user's credentials.
            JObject answer = await SendAsync(new ApiRequestBuilder().SetEndpoint("v1/login").SetRequestType(RequestType.POST).SetRequestFormat(RequestFormat.JSON)
                .AddBodyParameter("api_key", _configuration.ApiKey)
                .AddBodyParameter("auth_token", _configuration.AuthenticationToken)
                .AddBodyParameter("application", _configuration.ApplicationName)
                .AddBodyParameter("username", username)
                .AddBodyParameter("password", password)
                .AddOperatingSystemBodyParameter()
                .GetResult());

            // _user changes only when the whole answer maps. A failed request, or a missing or
            // mistyped field (ApiInvalidResponseException from Read), keeps any earlier user. An
            // absent email becomes null.
            _user = Read(answer, a => SetTokens(new WhitelabelUser
            {
                Username = username,
                Password = password,
                EmailAddress = (string)a["email"],
                AccountType = AccountTypeHelper.IntToAccountType((int)a["account_type"]),
                AccountExpiration = TimestampConverterUtil.GetDateTimeFromTimestamp((double)a["account_expires"]),
                VpnUser = new VpnUser { Username = (string)a["vpn_username"], Password = (string)a["vpn_password"] }
            }, a));

            _logger.Info("Logged in as {0} ({1} account).", username, _user.AccountType);
            return _user;
        }

        /// <summary>
        /// Fetches the server list and fills the regions and locations lists, each led by the best-available entry.
        /// </summary>
        internal async Task RefreshLocationsAsync()
        {
            // Checked before any request, because SendAuthorizedAsync reads its tokens from _user.
            if (_user == null)
            {
                throw new VpnSDKNotAuthorizedException("Log in before fetching the server list.");
            }

            // Passed as a factory, not a request, so SendAuthorizedAsync can build the request
            // again after refreshing the token.
            JObject answer = await SendAuthorizedAsync(() => new ApiRequestBuilder().SetEndpoint("v1/servers").SetRequestType(RequestType.GET));
            // A missing servers array or an unparsable address ends here as
            // ApiInvalidResponseException.
            List<Country> countries = Read(answer, ToCountries);

            // Three kinds of key: the best-available Id maps to every city, a lowercased country
            // code to that country's cities, and a region Id to its single city.
            var areas = new Dictionary<string, List<City>> { [_bestAvailable.Id] = countries.SelectMany(c => c.Cities).ToList() };
            var regions = new List<ILocation> { _bestAvailable };
            var locations = new List<ILocation> { _bestAvailable };

            foreach (Country country in countries)
            {
                // A country entry uses its lowercased code as Id, so an Id such as de both lists
                // the country and keys its cities.
                locations.Add(new CountryEntity { Id = country.CountryCode.ToLowerInvariant(), CountryCode = country.CountryCode, SearchName = country.Name });
                areas[country.CountryCode.ToLowerInvariant()] = country.Cities;

                foreach (City city in country.Cities)
                {
                    // For example, country code US and city New York give US-New York, then us-new
                    // york, then us-new-york.
                    var region = new RegionEntity { Id = (country.CountryCode + "-" + city.Name).ToLowerInvariant().Replace(' ', '-'), CountryCode = country.CountryCode, Country = country.Name, City = city.Name };
                    regions.Add(region);
                    // The indexer assigns, so a repeated Id replaces the earlier entry instead of
                    // throwing.
                    areas[region.Id] = new List<City> { city };
                }
            }

            // The map is swapped before the lists are edited, so any Id subscribers see on the new
            // lists already resolves in GetServer. A failure before this point leaves the previous
            // map and lists untouched.
            _areas = areas;
            // Clear and AddRange inside one Edit reach subscribers as a single change set, with no
            // empty list in between.
            _regions.Edit(l => { l.Clear(); l.AddRange(regions); });
            _locations.Edit(l => { l.Clear(); l.AddRange(locations); });
            // The minus one leaves out the best-available entry.
            _logger.Info("Server list: {0} countries, {1} regions.", countries.Count, regions.Count - 1);
        }

        /// <summary>
        /// The best server of the location fitting the configuration, or null when it has none.
        /// </summary>
        internal Server GetServer(ILocation location, IConnectionConfiguration configuration)
        {
            // Null before any refresh, for a null location or Id, and for an Id the last refresh
            // did not produce.
            if (location?.Id == null || !_areas.TryGetValue(location.Id, out List<City> cities))
            {
                return null;
            }

            // configuration must not be null. A non-OpenVPN configuration leaves openVpn null,
            // which counts as no scramble, UDP and no cipher.
            var openVpn = configuration as IOpenVpnConnectionConfiguration;
            // For example, Scramble true with NetworkProtocol Udp still asks for
            // OpenVpnTcpScramble over TCP. Scramble false with Tcp asks for plain OpenVpn over
            // TCP, and a Default cipher leaves Cipher null.
            bool scramble = openVpn?.Scramble == true;

            // Scrambled OpenVPN servers take TCP only.
            ServerOptions options = configuration.ConnectionType == NetworkConnectionType.Ikev2
                ? new ServerOptions { ConnectionType = ConnectionType.Ikev2 }
                : new ServerOptions
                {
                    ConnectionType = scramble ? ConnectionType.OpenVpnTcpScramble : ConnectionType.OpenVpn,
                    ProtocolType = scramble || openVpn?.NetworkProtocol == NetworkProtocolType.Tcp ? ProtocolType.Tcp : ProtocolType.Udp,
                    Scramble = scramble,
                    Cipher = openVpn == null || openVpn.Cipher == OpenVpnCipherType.Default ? null : openVpn.Cipher.ToVpnParameterValue()
                };

            // Each city becomes a CityArea, and WhitelabelBestServerStrategy makes the choice with
            // these options.
            return new WhitelabelBestServerStrategy(options).GetBestServer(cities.Select(c => (IArea<CityArea>)new CityArea(c)).ToList());
        }

        /// <summary>
        /// The caller's public address and its location, or null when the API can't tell.
        /// </summary>
        internal async Task<IpGeoEntity> GetIpGeoAsync(CancellationToken cancellation)
        {
            try
            {
                // Sent without a bearer token, so it works before login.
                JObject answer = await SendAsync(new ApiRequestBuilder().SetEndpoint("v1/geo").SetRequestType(RequestType.GET).GetResult(), cancellation);

                // A missing location or coordinate makes Read throw, and the catch below turns
                // that into null.
                return Read(answer, a => new IpGeoEntity { ip = (string)a["ip"], Location = ToLocation(a["location"]) });
            }
            catch (Exception x)
            {
                // Every failure, cancellation through the token included, is logged and returned
                // as null instead of thrown.
                _logger.Warn(x, "The position could not be fetched.");
                return null;
            }
        }

        private static WhitelabelUser SetTokens(WhitelabelUser user, JToken answer)
        {
            // access_token is required, refresh_token may be absent, and both expiry timestamps
            // must be numbers. The user is changed in place and returned for chaining.
            user.SetAccessToken((string)answer["access_token"] ?? throw new FormatException("access_token"));
            user.SetRefreshToken((string)answer["refresh_token"]);
            user.AccessTokenExpiration = TimestampConverterUtil.GetDateTimeFromTimestamp((double)answer["access_token_expires"]);
            user.RefreshTokenExpiration = TimestampConverterUtil.GetDateTimeFromTimestamp((double)answer["refresh_token_expires"]);
            return user;
        }

        /// <summary>
        /// Used for the geo answer and for each server entry. The full country name is derived from
        /// the ISO 3166 code, and both coordinates must be present.
        /// </summary>
        private static Location ToLocation(JToken a)
            => new Location { City = (string)a["city"], CountryCode = (string)a["country_code"], Country = RegionCodeUtil.Iso3166ToFullName((string)a["country_code"]), Latitude = (double)a["latitude"], Longitude = (double)a["longitude"] };

        /// <summary>
        /// Builds Server objects, groups them by country code and then by city; GroupBy keeps the
        /// order of first appearance. A protocol other than tcp, or none, means UDP. A type other
        /// than ikev2 or openvpn_scramble means plain OpenVPN. maintenance is optional. For
        /// example, servers in DE/Berlin, US/Dallas and DE/Frankfurt give DE with Berlin and
        /// Frankfurt, then US with Dallas; each country's name comes from its first server.
        /// </summary>
        private static List<Country> ToCountries(JObject answer)
            => answer["servers"].Select(s => new Server
            {
                Hostname = (string)s["hostname"],
                IPAddress = IPAddress.Parse((string)s["ip"]),
                Port = (int)s["port"],
                ProtocolType = (string)s["protocol"] == "tcp" ? ProtocolType.Tcp : ProtocolType.Udp,
                ConnectionType = (string)s["type"] == "ikev2" ? ConnectionType.Ikev2 : (string)s["type"] == "openvpn_scramble" ? ConnectionType.OpenVpnTcpScramble : ConnectionType.OpenVpn,
                Cipher = (string)s["cipher"],
                PresharedKey = (string)s["preshared_key"],
                Capacity = (int)s["capacity"],
                ScheduledMaintenance = (double?)s["maintenance"] is double m ? TimestampConverterUtil.GetDateTimeFromTimestamp(m) : (DateTime?)null,
                Location = ToLocation(s)
            })
            .GroupBy(s => s.Location.CountryCode)
            .Select(c => new Country { CountryCode = c.Key, Name = c.First().Location.Country, Cities = c.GroupBy(s => s.Location.City).Select(g => new City { Name = g.Key, Servers = g.ToList() }).ToList() })
            .ToList();

        /// <summary>
        /// Any exception from the mapping (a missing field, a bad cast, a FormatException) becomes
        /// ApiInvalidResponseException carrying the raw answer text.
        /// </summary>
        private static T Read<T>(JObject answer, Func<JObject, T> map)
        {
            try
            {
                return map(answer);
            }
            catch (Exception x)
            {
                throw new ApiInvalidResponseException("The API's answer lacks what the SDK needs.", x, answer.ToString());
            }
        }

        /// <summary>
        /// Sends with the user's access token; an expired one is refreshed once. A token the API refuses ends the session.
        /// </summary>
        private async Task<JObject> SendAuthorizedAsync(Func<ApiRequestBuilder> request)
        {
            try
            {
                try
                {
                    // Built from the factory each time, so the bearer header holds the current
                    // token.
                    return await SendAsync(request().AddAuthorizationBearerHeaderParameter(_user.GetAccessToken()).GetResult());
                }
                catch (ApiAccessTokenExpiredException x)
                {
                    _logger.Info(x, "The access token expired, refreshing it.");

                    // The refresh call carries no bearer header. When it fails with a token error,
                    // the outer catch converts that error.
                    JObject answer = await SendAsync(new ApiRequestBuilder().SetEndpoint("v1/token/refresh").SetRequestType(RequestType.POST).SetRequestFormat(RequestFormat.JSON)
                        .AddBodyParameter("refresh_token", _user.GetRefreshToken()).GetResult());
                    // Updates _user's tokens and expiries in place, so later calls use the new
                    // pair.
                    Read(answer, a => SetTokens(_user, a));

                    // Retried only once: a second expiry goes to the outer catch.
                    return await SendAsync(request().AddAuthorizationBearerHeaderParameter(_user.GetAccessToken()).GetResult());
                }
            }
            catch (Exception x) when (x is ApiAccessTokenExpiredException || x is ApiBearerTokenInvalidException || x is ApiRefreshTokenExpiredException || x is ApiRefreshTokenInvalidException)
            {
                // Only the four token errors become VpnSDKOAuthException; any other failure, such
                // as a timeout, propagates unchanged.
                throw new VpnSDKOAuthException("The API refused the session's token; log in again.", x);
            }
        }

        private async Task<JObject> SendAsync(ApiRequest request, CancellationToken cancellation = default(CancellationToken))
        {
            // Keys and values are percent-escaped and joined with &. For example, a=x y and b=1
            // give a=x%20y&b=1; with no parameters, no question mark is added.
            string query = string.Join("&", request.UrlParameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            // The HTTP method is the RequestType's name, and the path stays relative to the
            // client's base address.
            var message = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString()), request.ApiEndpointName + (query.Length > 0 ? "?" + query : string.Empty));

            foreach (var header in request.HeaderParameters)
            {
                // Headers are added without validation; one the collection refuses is dropped
                // without notice.
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Every non-GET request sends its body parameters as JSON, whatever RequestFormat was
            // set; a GET sends no body.
            if (request.RequestType != RequestType.GET)
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(request.RequestParameters), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(message, cancellation);
            }
            catch (TaskCanceledException x) when (!cancellation.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as TaskCanceledException. The filter tells
                // that apart from a cancellation the caller asked for, which propagates as it is.
                throw new ApiTimeoutException("The API did not answer in time.", x);
            }
            catch (HttpRequestException x)
            {
                // Failures below HTTP, such as an unknown host or a refused connection.
                throw new ApiException("The API could not be reached.", x);
            }

            using (response)
            {
                string body = await response.Content.ReadAsStringAsync();
                // Response and content headers are merged, multi-valued ones joined by commas, so
                // the exceptions below carry them.
                List<ApiHeader> headers = response.Headers.Concat(response.Content.Headers).Select(h => new ApiHeader { Name = h.Key, Value = string.Join(",", h.Value) }).ToList();

                // A success with an empty or blank body is an error, because every caller expects
                // a JSON object.
                if (response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(body))
                {
                    throw new ApiNoContentException("The API answered with no content.", body, headers);
                }

                JObject answer;
                try
                {
                    // On success, a body that is not a JSON object is an error. On failure, an
                    // unparsable body such as an HTML error page becomes an empty object, so the
                    // error can still be classified below.
                    answer = JObject.Parse(body);
                }
                catch (JsonReaderException x) when (response.IsSuccessStatusCode)
                {
                    throw new ApiInvalidResponseException("The API's answer is not a JSON object.", x, body, headers);
                }
                catch (JsonReaderException)
                {
                    answer = new JObject();
                }

                if (response.IsSuccessStatusCode)
                {
                    return answer;
                }

                // For example, a 502 whose body is not JSON has no message and no error, giving
                // The API answered 502: Bad Gateway and a plain ApiException from the default
                // case.
                string text = string.Format("The API answered {0}: {1}", (int)response.StatusCode, (string)answer["message"] ?? response.ReasonPhrase);
                // The error field picks the exception; SendAuthorizedAsync depends on the token
                // cases to refresh the token or end the session.
                switch ((string)answer["error"])
                {
                    case "invalid_api_key": throw new ApiKeyInvalidException(text, body, headers);
                    case "invalid_credentials": throw new ApiAuthenticationException(text, body, headers);
                    case "access_token_expired": throw new ApiAccessTokenExpiredException(text, body, headers);
                    case "access_token_invalid": throw new ApiBearerTokenInvalidException(text);
                    case "refresh_token_expired": throw new ApiRefreshTokenExpiredException(text, body, headers);
                    case "refresh_token_invalid": throw new ApiRefreshTokenInvalidException(text);
                    case "missing_parameter": throw new ApiRequestRequiredParameterNotFoundException(text, body, headers);
                    default: throw new ApiException(text, body, headers);
                }
            }
        }
    }
}
