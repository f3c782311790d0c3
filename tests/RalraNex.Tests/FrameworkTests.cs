/*
 * Unit tests for framework pieces that run without the SDK: the API request builder, the
 * region-code, timestamp and account-type mappings, the network filter builder and its
 * address-filter factories, the best-server strategy's city and server filters, the OpenVPN
 * configuration writer, and the network-interface helper. Each test builds its objects directly
 * and checks the fields that come out. Only the configuration test writes to disk, into a fresh
 * temporary directory. Only the interface test depends on the machine: it needs exactly one
 * loopback adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using VpnCommonFramework;
using VpnCommonFramework.Api;
using VpnCommonFramework.Api.Utils;
using VpnCommonFramework.Network;
using VpnCommonFramework.Network.Filtering;
using VpnCommonFramework.Vpn;
using VpnCommonFramework.Vpn.OpenVpn.Configuration;
using Xunit;

namespace RalraNex.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public void ApiRequestBuilder_CarriesEveryParameter()
        {
            var request = new ApiRequestBuilder().SetEndpoint("/login").SetRequestType(RequestType.POST)
                .AddUrlParameter("page", "1").AddHeaderParameter("X-Key", "k").AddAuthorizationBearerHeaderParameter("tok")
                .AddBodyParameter("count", 2).AddOperatingSystemBodyParameter().GetResult();

            // The leading slash of "/login" is expected to be stripped from the endpoint name.
            Assert.Equal("login", request.ApiEndpointName);
            Assert.Equal("1", request.UrlParameters["page"]);
            Assert.Equal("k", request.HeaderParameters["X-Key"]);
            // The bearer helper stores the token under the Authorization header, prefixed with
            // "Bearer ".
            Assert.Equal("Bearer tok", request.HeaderParameters["Authorization"]);
            Assert.Equal(2, request.RequestParameters["count"]);
            // Contains rather than Equal, so the "os" body value only has to include the OS
            // version string.
            Assert.Contains(Environment.OSVersion.ToString(), (string)request.RequestParameters["os"]);
            // A builder with no endpoint or request type must refuse to build.
            Assert.Throws<InvalidApiRequestException>(() => new ApiRequestBuilder().GetResult());
        }

        [Fact]
        public void RegionCodes_TimestampsAndAccountTypes_AreMapped()
        {
            Assert.Equal("Germany", RegionCodeUtil.Iso3166ToFullName("DE"));
            // "UK" is accepted as an alias: it resolves to the same name as "GB", and that name is
            // a full name, not the code.
            Assert.Equal(RegionCodeUtil.Iso3166ToFullName("GB"), RegionCodeUtil.Iso3166ToFullName("UK"));
            Assert.NotEqual("GB", RegionCodeUtil.Iso3166ToFullName("UK"));
            // An unknown code comes back unchanged.
            Assert.Equal("QQ", RegionCodeUtil.Iso3166ToFullName("QQ"));

            // The timestamp is read as seconds since the Unix epoch: 1,000,000,000 s is 11,574
            // days and 6,400 s, which gives 2001-09-09 01:46:40.
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40), TimestampConverterUtil.GetDateTimeFromTimestamp(1000000000));
            // A fractional value such as 0.5 is expected to give DateTime.MaxValue, not a time
            // just after the epoch.
            Assert.Equal(DateTime.MaxValue, TimestampConverterUtil.GetDateTimeFromTimestamp(0.5));

            // Both "1" and "4" are expected to map to Trial, and a code outside the known set,
            // here "9", to Unknown.
            Assert.Equal(new[] { AccountType.Free, AccountType.Trial, AccountType.Paid, AccountType.Expired, AccountType.Trial, AccountType.Unknown },
                new[] { "0", "1", "2", "3", "4", "9" }.Select(AccountTypeHelper.StringToAccountType));
        }

        [Fact]
        public void NetworkFilterBuilder_FillsDefaultsAndRejectsMissingPieces()
        {
            var deny = new NetworkFilterBuilder().SetFilterName("d").SetFilterPolicy(NetworkFilterPolicy.Deny)
                .AddIPv6AddressCondition(IPAddress.IPv6Loopback).GetResult();
            // No weight is set, so a Deny filter gets the default weight 2; the Allow filter below
            // gets 5.
            Assert.Equal(2, deny.FilterWeight);
            // The family is not set explicitly; it is inferred from the IPv6 address condition.
            Assert.Equal(IPVersion.IPv6, deny.FilterIPAddressFamily);
            Assert.Equal(5, new NetworkFilterBuilder().SetFilterName("a").SetFilterPolicy(NetworkFilterPolicy.Allow)
                .SetFilterIPAddressFamily(IPVersion.IPv4).AddPortCondition(53).GetResult().FilterWeight);

            // Each builder lacks exactly one piece, in this order: the name, the policy, the
            // policy again (with an address instead of a port), the address family (a port
            // condition alone does not infer it), and any condition.
            var incomplete = new Func<NetworkFilterBuilder>[]
            {
                () => new NetworkFilterBuilder().SetFilterPolicy(NetworkFilterPolicy.Allow).AddPortCondition(53).SetFilterIPAddressFamily(IPVersion.IPv4),
                () => new NetworkFilterBuilder().SetFilterName("n").AddPortCondition(53).SetFilterIPAddressFamily(IPVersion.IPv4),
                () => new NetworkFilterBuilder().SetFilterName("n").AddIPv4Address(IPAddress.Loopback, IPAddress.None),
                () => new NetworkFilterBuilder().SetFilterName("n").SetFilterPolicy(NetworkFilterPolicy.Allow).AddPortCondition(53),
                () => new NetworkFilterBuilder().SetFilterName("n").SetFilterPolicy(NetworkFilterPolicy.Allow).SetFilterIPAddressFamily(IPVersion.IPv4),
            };
            Assert.All(incomplete, b => Assert.Throws<InvalidNetworkFilterException>(() => b().GetResult()));
        }

        [Fact]
        public void NetworkFilter_AddressFilters()
        {
            // The string overload parses the address and names the filter
            // "<family>-<address>-<policy>".
            var allow = NetworkFilter.CreateWhitelistAddressFilter("10.1.2.3");
            Assert.Equal(("IPv4-10.1.2.3-Allow", NetworkFilterPolicy.Allow, IPVersion.IPv4), (allow.FilterName, allow.FilterPolicy, allow.FilterIPAddressFamily));
            Assert.Equal(IPAddress.None, ((IPv4AddressFilterRule)allow.IPAddressConditions.Single()).Subnet);

            var deny = NetworkFilter.CreateBlacklistAddressFilter(IPAddress.Parse("2001:db8::1"));
            Assert.Equal(("IPv6-2001:db8::1-Deny", NetworkFilterPolicy.Deny, IPVersion.IPv6), (deny.FilterName, deny.FilterPolicy, deny.FilterIPAddressFamily));
            // The IPv6 counterpart of a single-host mask is a /128 prefix.
            Assert.Equal(128, ((IPv6AddressFilterRule)deny.IPAddressConditions.Single()).Prefix);
        }

        /// <summary>
        /// A minimal area type that closes the generic parameter of the strategy under test.
        /// </summary>
        private class CityArea : IArea<CityArea>
        {
            public List<Server> Servers { get; set; }
        }

        /// <summary>
        /// Both abstract overloads return null, so the only strategy logic that runs is the
        /// concrete filtering in the base class.
        /// </summary>
        private class TestStrategy : BestServerStrategy<CityArea>
        {
            public override Server GetBestServer(IArea<CityArea> data) => null;
            public override Server GetBestServer(List<IArea<CityArea>> data) => null;
        }

        /// <summary>
        /// Every server built here has the AES-256-CBC cipher. The pre-shared key defaults to null,
        /// so a scramble server gets a key only when one is passed.
        /// </summary>
        private static Server S(ConnectionType type, ProtocolType protocol, int port, int capacity, string key = null)
            => new Server { Cipher = "AES-256-CBC", ConnectionType = type, ProtocolType = protocol, Port = port, Capacity = capacity, PresharedKey = key };

        [Fact]
        public void BestServerStrategy_Filters()
        {
            var udp = S(ConnectionType.OpenVpn, ProtocolType.Udp, 1194, 40);
            var tcp = S(ConnectionType.OpenVpn, ProtocolType.Tcp, 443, 70);
            var scramble = S(ConnectionType.OpenVpnTcpScramble, ProtocolType.Tcp, 443, 10, "key");
            var mixed = new City { Name = "mixed", Servers = { udp, tcp } };
            var scrambled = new City { Name = "scramble", Servers = { scramble, S(ConnectionType.OpenVpnTcpScramble, ProtocolType.Tcp, 443, 10) } };
            var strategy = new TestStrategy();
            var cities = new List<City> { mixed, scrambled };

            // With empty options the same list instance is returned, not a filtered copy.
            Assert.Same(cities, strategy.FilterCitiesByProtocolOptions(cities, new ServerOptions()));
            // Each option on its own: "mixed" passes for UDP + port 443 though no one server has both.
            Assert.Equal(new[] { mixed }, strategy.FilterCitiesByProtocolOptions(cities, new ServerOptions { ProtocolType = ProtocolType.Udp, Port = 443 }));
            // Only the city that holds scramble servers passes.
            Assert.Equal(new[] { scrambled }, strategy.FilterCitiesByProtocolOptions(cities, new ServerOptions { Scramble = true }));

            // The capacities of "mixed" are 40 and 70. A limit of 56 keeps it but a limit of 55
            // drops it, so its cut-off falls between those two values.
            Assert.Equal(cities, strategy.FilterCitiesByLoad(cities, 56));
            Assert.Empty(strategy.FilterCitiesByLoad(new List<City> { mixed }, 55));

            var servers = new List<Server> { udp, tcp, scramble, scrambled.Servers[1] };
            // At server level both options must hold on the same server; no server has UDP on port
            // 443, so the result is empty.
            Assert.Empty(strategy.FilterServersByProtocolOptions(servers, new ServerOptions { ProtocolType = ProtocolType.Udp, Port = 443 }));
            // The keyless scramble server is dropped, so scrambling also requires a pre-shared
            // key.
            Assert.Equal(new[] { scramble }, strategy.FilterServersByProtocolOptions(servers, new ServerOptions { Scramble = true, Cipher = "AES-256-CBC" }));
            // Unlike the city filter, the server filter returns a new list even when the options
            // are empty.
            Assert.NotSame(servers, strategy.FilterServersByProtocolOptions(servers, new ServerOptions()));
        }

        [Fact]
        public void OpenVpnConfigurationBuilder_WritesConfigAndAuthFile()
        {
            // A fresh directory per run keeps written files from clashing with earlier runs.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var server = new Server { IPAddress = IPAddress.Parse("127.0.0.2"), Hostname = "vpn.test", Port = 443, Cipher = "AES-256-CBC",
                ConnectionType = ConnectionType.OpenVpnTcpScramble, ProtocolType = ProtocolType.Tcp, PresharedKey = "psk" };
            var builder = new OpenVpnConfigurationBuilder().SetConfigurationDirectory(dir).SetOpenVpnDirectory(dir)
                .SetScrambleMode(OpenVpnScrambleMode.Obfuscate).SetServer(server);

            // The server and directories are set but the credentials are not, so building must
            // fail.
            Assert.Throws<InvalidOpenVpnConfigurationException>(() => builder.GetResult());
            var result = builder.SetCredentials(new VpnUser { Username = "u", Password = "p" }).GetResult();

            // The config and auth files are written into the directory given by
            // SetConfigurationDirectory.
            var config = File.ReadAllLines(Path.Combine(dir, "openvpn.config"));
            Assert.Contains("remote 127.0.0.2 443 tcp", config);
            Assert.Contains("cipher AES-256-CBC", config);
            Assert.Contains("tls-cipher TLS-DHE-RSA-WITH-AES-256-CBC-SHA:TLS-DHE-DSS-WITH-AES-256-CBC-SHA:TLS-RSA-WITH-AES-256-CBC-SHA", config);
            Assert.Contains("scramble obfuscate psk", config);
            var authFile = Path.Combine(dir, "openvpn.auth");
            // The auth file path is quoted, so a directory containing spaces still parses.
            Assert.Contains($"auth-user-pass \"{authFile}\"", config);
            // The auth file holds the username on the first line and the password on the second.
            Assert.Equal(new[] { "u", "p" }, File.ReadAllLines(authFile));
            Assert.Equal(443, result.ServerPort);

            // The builder keeps the server object itself, so clearing its key after SetServer
            // makes the next build fail.
            server.PresharedKey = null;
            Assert.Throws<InvalidOpenVpnConfigurationException>(() => builder.GetResult());
            Directory.Delete(dir, true);
        }

        [Fact]
        public async System.Threading.Tasks.Task NetworkInterfacesHelper_ListsAndDropsLoopback()
        {
            // The test needs the machine to report at least one loopback interface.
            var all = await NetworkInterfacesHelper.GetAllNetworkInterfaces();
            Assert.Contains(all, i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            var rest = NetworkInterfacesHelper.RemoveLoopbackInterfaces(all);
            Assert.DoesNotContain(rest, i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            // Exactly one interface must be removed, so the machine must have a single loopback
            // adapter.
            Assert.Equal(all.Count - 1, rest.Count);
            // A null list passes through as null instead of throwing.
            Assert.Null(NetworkInterfacesHelper.RemoveLoopbackInterfaces(null));
        }
    }
}
