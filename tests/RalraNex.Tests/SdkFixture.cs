using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using VpnSDK.Public.Entities;
using VpnApiStandIn;
using VpnSDK.Public;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Messages;
using Xunit;

namespace RalraNex.Tests
{
    /// <summary>
    /// The VPN API stand-in on a free loopback port, and the SDK built as SDKMonitor builds it, logged in as the data's first user
    /// with the location lists filled.
    /// </summary>
    public sealed class SdkFixture : IDisposable
    {
        public VpnApiServer Server { get; }
        public ISDK Sdk { get; }
        public string Username => VpnApiServer.Text(Server.Data["users"][0], "username");
        public string Password => VpnApiServer.Text(Server.Data["users"][0], "password");

        public SdkFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = VpnApiServer.Start(port);
            Environment.SetEnvironmentVariable("VPNSDK_API_URL", $"http://127.0.0.1:{port}/");

            Sdk = Build(new OpenVpnConfiguration
            {
                OpenVpnCertificateFileName = "ca.crt",
                OpenVpnDirectory = "OpenVPN",
                OpenVpnExecutableFileName = "openvpn.exe",
                OpenVpnConfigDirectory = "OpenVPN",
                OpenVpnConfigFileName = "config.ovpn",
                OpenVpnLogFileName = "openvpn.log",
                TapDeviceDescription = "TAP-Windows Adapter V9",
                TapDeviceName = "tap0901"
            }, new RasConfiguration { RasDeviceDescription = "WAN Miniport (IKEv2)" });

            Sdk.Login(Username, Password).Wait();
            RefreshLocations();
        }

        public ISDK Build(OpenVpnConfiguration openVpn, RasConfiguration ras, string apiKey = null)
            => new SDKBuilder()
                .SetApiKey(apiKey ?? VpnApiServer.Text(Server.Data["apiKeys"][0], "key"))
                .SetApplicationName(VpnApiServer.Text(Server.Data["apiKeys"][0], "application"))
                .SetAuthenticationToken(VpnApiServer.Text(Server.Data["apiKeys"][0], "authToken"))
                .SetLogFilesPath(Path.Combine(Path.GetTempPath(), "RalraNex.Tests", "SDK.log"))
                .SetOpenVpnConfiguration(openVpn)
                .SetRasConfiguration(ras)
                .Create();

        /// <summary>
        /// Subscribes to the location refresher, as SDKMonitor does, until one refresh ends. The subscription is
        /// disposed here, before returning, so the next call starts a refresh of its own (the refresher is shared).
        /// </summary>
        public RefreshLocationListMessage RefreshLocations()
        {
            var ended = new System.Threading.Tasks.TaskCompletionSource<RefreshLocationListMessage>();
            using (Sdk.WhenLocationListChanged.Where(m => m.Status != RefreshLocationListStatus.Refreshing).Subscribe(m => ended.TrySetResult(m)))
            {
                Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(30)), "no refresh ended");
                return ended.Task.Result;
            }
        }

        /// <summary>
        /// Connects once the SDK takes a new connection: Connect ignores a call while the last one is still ending.
        /// </summary>
        public IObservable<ConnectionStatus> Connect(ILocation location, IConnectionConfiguration configuration)
        {
            var isConnecting = Sdk.GetType().GetField("_isConnecting", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => !(bool)isConnecting.GetValue(Sdk), TimeSpan.FromSeconds(30)));
            return Sdk.Connect(location, configuration);
        }

        public Task<PositionInfoEventArgs> NextPosition()
            => Sdk.WhenUserLocationChanged.FirstAsync(p => p.Status == PositionInfoStatus.Updated).Timeout(TimeSpan.FromSeconds(30)).ToTask();

        /// <summary>
        /// Disconnects and waits for the position update that follows, so that it does not reach the next test.
        /// </summary>
        public void Disconnect()
        {
            Task<PositionInfoEventArgs> position = NextPosition();
            Sdk.Disconnect().Wait();
            position.Wait();
        }

        public void Dispose()
        {
            Sdk.Disconnect().Wait();
            Server.Dispose();
        }
    }

    [CollectionDefinition("Sdk")]
    public class SdkCollection : ICollectionFixture<SdkFixture>
    {
    }
}
