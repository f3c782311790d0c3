/*
 * Integration tests that drive the shared SDK fixture through real connect, disconnect, failure
 * and cancel sequences, and then check the processes, RAS connections and firewall filters left
 * behind. Connect goes through the fixture, which waits for any earlier connection to finish
 * ending, and most waits are capped by the shared 30-second limit. OpenVPN processes are counted
 * against a snapshot taken before each test, so processes already running are ignored. Failure
 * tests subscribe to a replayed status stream so that the error can still be observed after the
 * Connecting and Connected statuses have been consumed. Tests that change user or SDK settings
 * restore them in finally blocks for the tests that follow.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading;
using DotRas;
using VpnCommonFramework;
using VpnCommonFramework.Network.Filtering.FFPSharp;
using VpnCommonFramework.Vpn;
using VpnCommonFramework.Vpn.OpenVpn;
using VpnSDK.Public;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using VpnSDK.Whitelabel.BusinessLogic;
using VpnSDK.Whitelabel.Entity;
using Xunit;

namespace RalraNex.Tests
{
    /// <summary>
    /// Connections through the SDK against the OpenVPN, DotRas and TAP installer stand-ins, and the kill switch's filters.
    /// </summary>
    [Collection("Sdk")]
    public class SdkConnectionTests
    {
        /// <summary>
        /// One limit shared by every wait in this class.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly SdkFixture _f;

        public SdkConnectionTests(SdkFixture fixture) => _f = fixture;

        /// <summary>
        /// Single throws unless exactly one region has this city, so duplicate city names would
        /// break lookups.
        /// </summary>
        private ILocation Region(string city) => _f.Sdk.RegionsList.Items.OfType<IRegion>().Single(r => r.City == city);

        /// <summary>
        /// "ikev2" selects RAS; any other kind selects OpenVPN, with UDP only for "udp", so
        /// "scramble" runs over TCP.
        /// </summary>
        private static IConnectionConfiguration Configuration(string kind) => kind == "ikev2"
            ? new RasConnectionConfigurationBuilder().SetConnectionType(NetworkConnectionType.Ikev2).Build()
            : new OpenVpnConnectionConfigurationBuilder().SetScramble(kind == "scramble").SetNetworkProtocol(kind == "udp" ? NetworkProtocolType.Udp : NetworkProtocolType.Tcp).Build();

        private static int[] OpenVpnProcesses() => Process.GetProcessesByName("openvpn.exe").Select(p => p.Id).ToArray();

        /// <summary>
        /// Waits until no openvpn process exists beyond the ones in the snapshot, and returns false
        /// if some are still alive when the wait ends.
        /// </summary>
        private static bool OpenVpnEnds(int[] before) => SpinWait.SpinUntil(() => !OpenVpnProcesses().Except(before).Any(), Wait);

        /// <summary>
        /// GetType().GetField with NonPublic and Instance only finds fields declared on the runtime
        /// type itself, not private fields of its base classes.
        /// </summary>
        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Theory]
        [InlineData("udp", "New York")]
        [InlineData("scramble", "Frankfurt")]
        [InlineData("ikev2", "New York")]
        public void Connect_ReachesConnected_AndDisconnectEndsTheTunnel(string kind, string city)
        {
            int[] before = OpenVpnProcesses();
            var position = _f.NextPosition();
            // Take(2) completes the stream after Connected, so ToList can return while the tunnel
            // stays up.
            Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected }, _f.Connect(Region(city), Configuration(kind)).Take(2).ToList().Timeout(Wait).Wait());
            // The position is subscribed before connecting, so the update that follows Connected
            // is the one checked.
            Assert.Equal(city, position.Result.City);
            // OpenVPN kinds add one process and no RAS connection; IKEv2 is the reverse.
            Assert.Equal(kind == "ikev2" ? (0, 1) : (1, 0), (OpenVpnProcesses().Except(before).Count(), RasConnection.GetActiveConnections().Count));

            position = _f.NextPosition();
            Assert.Equal(new[] { ConnectionStatus.Disconnecting, ConnectionStatus.Disconnected }, _f.Sdk.Disconnect().ToList().Wait());
            // After disconnecting, the position returns to the home location that login reported.
            Assert.Equal("Lisbon", position.Result.City);
            Assert.True(OpenVpnEnds(before));
            Assert.True(SpinWait.SpinUntil(() => RasConnection.GetActiveConnections().Count == 0, Wait));
        }

        [Fact]
        public void Connect_VpnCredentialsRefused_FailsWithTheVpnErrors()
        {
            // Only the VPN password is cleared; the SDK session stays logged in.
            VpnUser vpnUser = ((WhitelabelUser)_f.Sdk.GetUser()).VpnUser;
            string password = vpnUser.Password;
            vpnUser.Password = "";
            int[] before = OpenVpnProcesses();
            try
            {
                var x = Assert.Throws<VpnSDKVPNAuthenticationException>(() => _f.Connect(Region("New York"), Configuration("udp")).Timeout(Wait).Wait());
                Assert.IsType<VpnAuthenticationException>(x.InnerException);
                Assert.True(OpenVpnEnds(before));

                var dial = Assert.Throws<VpnSDKConnectionException>(() => _f.Connect(Region("New York"), Configuration("ikev2")).Timeout(Wait).Wait());
                // On IKEv2 the refused credentials surface as a RAS dial error, code 691, wrapped
                // in a connection exception.
                Assert.Equal(691, Assert.IsType<RasDialException>(dial.InnerException).ErrorCode);
            }
            finally
            {
                // The password is restored so that later tests on the shared fixture can connect
                // again.
                vpnUser.Password = password;
            }
        }

        [Fact]
        public void Connect_OpenVpnDiesWhileConnected_FailsWithConnectionException()
        {
            int[] before = OpenVpnProcesses();
            // Replay keeps the statuses already emitted, so the later Wait still sees the error
            // even though the first two statuses have been consumed.
            var statuses = _f.Connect(Region("New York"), Configuration("udp")).Replay();
            using (statuses.Connect())
            {
                statuses.Take(2).Timeout(Wait).Wait();
                // Single checks that exactly one new OpenVPN process exists before it is killed.
                Process.GetProcessById(OpenVpnProcesses().Except(before).Single()).Kill();

                var x = Assert.Throws<VpnSDKConnectionException>(() => statuses.Timeout(Wait).Wait());
                Assert.IsType<OpenVpnDiedException>(x.InnerException);
            }
        }

        [Fact]
        public void Ikev2ConnectionDropped_FailsWithConnectionException_ButDisconnectEndsWithout()
        {
            var statuses = _f.Connect(Region("New York"), Configuration("ikev2")).Replay();
            var position = _f.NextPosition();
            using (statuses.Connect())
            {
                statuses.Take(2).Timeout(Wait).Wait();
                // Waiting for the position update first keeps it from reaching the later
                // disconnect.
                position.Wait();
                _f.Disconnect();
                // A disconnect through the SDK must neither fail nor complete this stream within 3
                // seconds, so the timeout is the passing outcome.
                Assert.Throws<TimeoutException>(() => statuses.Timeout(TimeSpan.FromSeconds(3)).Wait());
            }

            statuses = _f.Connect(Region("New York"), Configuration("ikev2")).Replay();
            position = _f.NextPosition();
            using (statuses.Connect())
            {
                statuses.Take(2).Timeout(Wait).Wait();
                position.Wait();
                // Hanging up outside the SDK counts as a dropped connection and must fail the
                // stream.
                RasConnection.GetActiveConnections().Single().HangUp();

                var x = Assert.Throws<VpnSDKConnectionException>(() => statuses.Timeout(Wait).Wait());
                Assert.IsType<VpnException>(x.InnerException);
            }
        }

        [Fact]
        public void CancelConnectionProcess_WhileConnecting_EndsOpenVpn()
        {
            int[] before = OpenVpnProcesses();
            var statuses = _f.Connect(Region("New York"), Configuration("udp"))
                .Do(s =>
                {
                    // Acts only once, on the Connecting status, before the tunnel is up.
                    if (s != ConnectionStatus.Connecting) return;
                    // A second Connect while this one is under way ends at once and leaves it be.
                    Assert.Empty(_f.Sdk.Connect(Region("Frankfurt"), Configuration("udp")).ToList().Wait());
                    _f.Sdk.CancelConnectionProcess();
                })
                .ToList().Timeout(Wait).Wait();

            // After the cancel, Disconnected follows Connecting and no Connected is emitted.
            Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Disconnected }, statuses);
            Assert.True(OpenVpnEnds(before));
        }

        [Fact]
        public void InstallTapDriver_CreatesTheTapAdapter()
        {
            // The exit code is not checked, so a missing link is not an error; stderr is
            // redirected, so the message ip prints in that case is captured rather than shown.
            static void DeleteTap() => Process.Start(new ProcessStartInfo("ip", "link delete tap0901") { RedirectStandardError = true }).WaitForExit();

            // Deleting the adapter first makes the "not installed" assertion independent of
            // earlier runs.
            DeleteTap();
            try
            {
                Assert.False(_f.Sdk.TapDriverInstalled);
                Assert.True(_f.Sdk.InstallTapDriver().Timeout(Wait).Wait());
                Assert.True(_f.Sdk.TapDriverInstalled);
            }
            finally
            {
                DeleteTap();
            }
        }

        [Fact]
        public void KillSwitch_BlocksAllButLoopbackDhcpDnsLanAndTheServer_UntilOffOrReset()
        {
            // Reaches the SDK's private firewall and its filter engine by field name; the
            // null-conditional yields null once the engine is gone, as it is after logout.
            FilterCollection Filters() => Field<FFPSharp>(Field<FirewallManager>(_f.Sdk, "_firewall"), "_ffp")?.Filters;
            // The kill-switch filter names, in the order in which they are expected to be
            // installed.
            string[] killSwitch =
            {
                "IPv4-All-Address-Deny-Filter", "IPv6-All-Address-Deny-Filter", "IPv4-Loopback-Allow-Filter", "IPv6-Loopback-Allow-Filter",
                "IPv4-DHCP-Allow-Filter", "IPv6-DHCP-Allow-Filter", "IPv4-DNS-Allow-Filter", "IPv6-DNS-Allow-Filter"
            };
            string[] lan = { "IPv4-LAN-Allow-Filter", "IPv6-LAN-Allow-Filter" };

            try
            {
                _f.Sdk.AllowLANTraffic = true;
                // LAN permission alone installs nothing; filters appear only with the kill switch.
                Assert.Empty(Filters());
                _f.Sdk.AllowOnlyVPNConnectivity = true;
                // The LAN pair is appended after the kill-switch set.
                Assert.Equal(killSwitch.Concat(lan), Filters().Select(f => f.FilterName));
                // Ports are listed in the order 547, then 546.
                Assert.Equal(new ushort[] { 547, 546 }, Filters().Single(f => f.FilterName == "IPv6-DHCP-Allow-Filter").PortConditions);

                // The SDK updates the position once it has handed Connected to the firewall.
                var position = _f.NextPosition();
                _f.Connect(Region("New York"), Configuration("udp")).Take(2).Timeout(Wait).Wait();
                position.Wait();
                // Connecting appends one allow filter for the server's address, 127.0.1.1.
                Assert.Equal(killSwitch.Concat(lan).Append("IPv4-127.0.1.1-Allow"), Filters().Select(f => f.FilterName));
                _f.Disconnect();
                _f.Sdk.AllowLANTraffic = false;
                // Turning off LAN access removes the LAN pair and the server filter, while the
                // kill switch stays.
                Assert.Equal(killSwitch, Filters().Select(f => f.FilterName));

                _f.Sdk.AllowOnlyVPNConnectivity = false;
                Assert.Empty(Filters());

                _f.Sdk.AllowOnlyVPNConnectivity = true;
                FilterCollection filters = Filters();
                _f.Sdk.Logout().Wait();
                // Logout empties the same collection that was read earlier, and the engine itself
                // is then dropped.
                Assert.Empty(filters);
                Assert.Null(Filters());
            }
            finally
            {
                _f.Disconnect();
                _f.Sdk.AllowLANTraffic = false;
                _f.Sdk.AllowOnlyVPNConnectivity = false;
                // Logs back in only if the test ended after Logout, so the shared fixture stays
                // authenticated.
                if (_f.Sdk.GetUser() == null) _f.Sdk.Login(_f.Username, _f.Password).Wait();
            }
        }
    }
}
