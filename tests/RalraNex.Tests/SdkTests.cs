/*
 * Tests of the SDK's login, location lists, token renewal and server choice, run against the
 * shared fixture's API server and its data. They share the fixture's logged-in SDK, so any test
 * that alters the user or the token restores it afterwards. Some tests build a second SDK or a
 * bare ApiManager with different settings, so the shared one is left untouched. Expected names,
 * account details and hostnames come from the server's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using VpnCommonFramework;
using VpnSDK.Public;
using VpnSDK.Public.Entities;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using VpnSDK.Whitelabel;
using VpnSDK.Whitelabel.BusinessLogic;
using VpnSDK.Whitelabel.Entity;
using Xunit;

namespace RalraNex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so the SDK's connection and login
    /// state is never used by two tests at once.
    /// </summary>
    [Collection("Sdk")]
    public class SdkTests
    {
        private readonly SdkFixture _f;

        public SdkTests(SdkFixture fixture) => _f = fixture;

        /// <summary>
        /// An expression-bodied property, so each use builds a new configuration.
        /// </summary>
        private static IConnectionConfiguration Ikev2 => new RasConnectionConfigurationBuilder().SetConnectionType(NetworkConnectionType.Ikev2).Build();

        private ILocation Region(string city) => _f.Sdk.RegionsList.Items.OfType<IRegion>().Single(r => r.City == city);

        [Fact]
        public void Login_AuthenticatesAndUpdatesThePosition()
        {
            var positions = new List<PositionInfoEventArgs>();
            // Positions are collected only while the login runs.
            using (_f.Sdk.WhenUserLocationChanged.Subscribe(positions.Add))
            {
                Assert.Equal(new[] { AuthenticationStatus.Authenticating, AuthenticationStatus.Authenticated }, _f.Sdk.Login(_f.Username, _f.Password).ToList().Wait());
            }

            var user = Assert.IsType<WhitelabelUser>(_f.Sdk.GetUser());
            Assert.Equal((AccountType.Paid, "vpn-demo"), (user.AccountType, user.VpnUser.Username));
            // Assert.Single fails unless login produced exactly one Updated position.
            PositionInfoEventArgs position = Assert.Single(positions, p => p.Status == PositionInfoStatus.Updated);
            Assert.Equal((IPAddress.Loopback, "Lisbon", "Portugal"), (position.IPAddress, position.City, position.Country));
        }

        [Fact]
        public void Login_Refused_ThrowsAuthenticationException()
        {
            Assert.Throws<VpnSDKAuthenticationException>(() => _f.Sdk.Login(_f.Username, "wrong").Wait());
            // An SDK built with an unknown API key is refused at login; its null VPN
            // configurations do not matter here.
            Assert.Throws<VpnSDKAuthenticationException>(() => _f.Build(null, null, apiKey: "unknown").Login(_f.Username, _f.Password).Wait());
        }

        [Fact]
        public void WhenLocationListChanged_FillsTheRegions()
        {
            Assert.Equal(RefreshLocationListStatus.Refreshed, _f.RefreshLocations().Status);

            // "bestavailable" comes first, followed by the regions in data order.
            Assert.Equal(new[] { "bestavailable", "us-new-york", "us-los-angeles", "de-frankfurt", "uk-london", "jp-tokyo" }, _f.Sdk.RegionsList.Items.Select(l => l.Id));
            Assert.IsAssignableFrom<IBestAvailable>(_f.Sdk.RegionsList.Items.First());
            Assert.Equal(("United Kingdom", "London"), (((IRegion)Region("London")).Country, ((IRegion)Region("London")).City));
            // The locations list has one fewer entry than the regions list, because it has no
            // best-available item.
            Assert.Equal(5, _f.Sdk.GetLocationsList().Count);
        }

        [Fact]
        public void RefreshLocations_RenewsAnExpiredToken_AndReportsARefusedOne()
        {
            var user = (WhitelabelUser)_f.Sdk.GetUser();
            string token = user.GetAccessToken();

            // The server invalidates the token, so the next refresh has to renew it.
            _f.Server.ExpireAccessToken(token);
            Assert.Equal(RefreshLocationListStatus.Refreshed, _f.RefreshLocations().Status);
            Assert.NotEqual(token, user.GetAccessToken());

            token = user.GetAccessToken();
            user.SetAccessToken("refused");
            try
            {
                // A refused token is reported through the refresh message's Exception, not thrown.
                Assert.IsType<VpnSDKOAuthException>(_f.RefreshLocations().Exception);
            }
            finally
            {
                // Restores the token so that later tests keep a working session.
                user.SetAccessToken(token);
            }
        }

        [Fact]
        public void Connect_UnavailableProtocol_Throws()
        {
            Assert.True(_f.Sdk.GetAvailableVpnTypes().Values.All(available => available));

            // OpenVPN points at a missing directory and RAS has no configuration, so neither
            // protocol is available to this SDK.
            ISDK sdk = _f.Build(new OpenVpnConfiguration { OpenVpnDirectory = "missing", OpenVpnExecutableFileName = "openvpn.exe" }, null);
            ILocation best = _f.Sdk.RegionsList.Items.First();

            // The call throws at once, before any Wait, so the check runs when Connect is called.
            Assert.Throws<VpnSDKUnsupportedProtocolException>(() => sdk.Connect(best, new OpenVpnConnectionConfigurationBuilder().Build()));
            Assert.Throws<VpnSDKUnsupportedProtocolException>(() => sdk.Connect(best, Ikev2));
        }

        [Fact]
        public void Connect_LocationWithoutFittingServer_FailsWithNullLocation()
        {
            _f.RefreshLocations();

            // Frankfurt has no server that fits either configuration; the error comes only when
            // the stream is awaited.
            Assert.Throws<VpnSDKNullLocationException>(() => _f.Sdk.Connect(Region("Frankfurt"), Ikev2).Wait());
            Assert.Throws<VpnSDKNullLocationException>(() => _f.Sdk.Connect(Region("Frankfurt"), new OpenVpnConnectionConfigurationBuilder().SetCipher(OpenVpnCipherType.Aes256Gcm).Build()).Wait());
        }

        [Fact]
        public async Task GetServer_PicksTheLeastLoadedFittingServer()
        {
            ApiManager api = ApiManager.Create(null, new SdkConfiguration { ApiKey = "sdk-demo-key", AuthenticationToken = "sdk-demo-token", ApiBaseAddress = new Uri($"http://127.0.0.1:{_f.Server.Port}/") });
            await api.LoginAsync(_f.Username, _f.Password);
            await api.RefreshLocationsAsync();
            // Regions are searched before the locations list, so an id present in both resolves to
            // the region.
            ILocation Find(string id) => api.GetRegionsList().Items.Concat(api.GetLocationsList().Items).First(l => l.Id == id);
            // Returns null when no server fits, rather than throwing.
            string Host(string id, IConnectionConfiguration c) => api.GetServer(Find(id), c)?.Hostname;
            OpenVpnConnectionConfigurationBuilder OpenVpn() => new OpenVpnConnectionConfigurationBuilder();

            // Each expected host is the least-loaded server that fits, so changing the load
            // figures in the data changes these results.
            Assert.Equal("jp-tyo-01.vpn.example", Host("bestavailable", OpenVpn().Build()));
            Assert.Equal("us-nyc-03.vpn.example", Host("bestavailable", Ikev2));
            Assert.Equal("us-nyc-02.vpn.example", Host("us", OpenVpn().SetNetworkProtocol(NetworkProtocolType.Tcp).Build()));
            Assert.Equal("de-fra-02.vpn.example", Host("bestavailable", OpenVpn().SetScramble(true).Build()));
            Assert.Equal("uk-lon-01.vpn.example", Host("bestavailable", OpenVpn().SetCipher(OpenVpnCipherType.Aes128Cbc).Build()));
            // London has no scramble server, so there is no result there, even though other
            // regions have one.
            Assert.Null(Host("uk-london", OpenVpn().SetScramble(true).Build()));
        }
    }
}
