// Example: the SDK driven as the app drives it, against the stand-ins in stubs/ (VPN API, OpenVPN client, firewall).
// Usage: dotnet run --project examples/SdkExample [-- <port for the VPN API stand-in, default 5080>]
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using VpnApiStandIn;
using VpnSDK.Public;
using VpnSDK.Public.Entities;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using VpnApiServer api = VpnApiServer.Start(port);
// SdkConfiguration reads this variable when an instance is constructed, so it is set before the
// SDK is built.
Environment.SetEnvironmentVariable("VPNSDK_API_URL", $"http://127.0.0.1:{port}/");
JsonNode key = api.Data["apiKeys"][0], user = api.Data["users"][0];

ISDK sdk = new SDKBuilder()
    .SetApiKey(VpnApiServer.Text(key, "key"))
    .SetApplicationName(VpnApiServer.Text(key, "application"))
    .SetAuthenticationToken(VpnApiServer.Text(key, "authToken"))
    .SetLogFilesPath(Path.Combine(Path.GetTempPath(), "SdkExample", "SDK.log"))
    .SetOpenVpnConfiguration(new OpenVpnConfiguration { OpenVpnDirectory = "OpenVPN", OpenVpnExecutableFileName = "openvpn.exe", OpenVpnConfigDirectory = "OpenVPN", TapDeviceDescription = "TAP-Windows Adapter V9", TapDeviceName = "tap0901" })
    .Create();

void Print(PositionInfoEventArgs p) => Console.WriteLine($"Position: {p.IPAddress} in {p.City}, {p.Country} ({p.Latitude}, {p.Longitude})");
// Filtered to Updated events, so position reports with other statuses don't satisfy the awaits
// below.
IObservable<PositionInfoEventArgs> updated = sdk.WhenUserLocationChanged.Where(p => p.Status == PositionInfoStatus.Updated);

sdk.Login(VpnApiServer.Text(user, "username"), VpnApiServer.Text(user, "password")).Do(s => Console.WriteLine($"Login: {s}")).Wait();

// Blocks until the list leaves the Refreshing status, whatever the outcome, so the regions are
// read only after a refresh has ended.
sdk.WhenLocationListChanged.FirstAsync(m => m.Status != RefreshLocationListStatus.Refreshing).Wait();
Console.WriteLine($"Regions: {sdk.RegionsList.Items.OfType<IRegion>().Count()}");

IRegion region = sdk.RegionsList.Items.OfType<IRegion>().First(r => r.City == "Frankfurt");
// Subscribed before Connect, so an update raised while connecting is not missed.
var position = updated.FirstAsync().ToTask();
Console.WriteLine($"Connecting by OpenVPN (UDP) to {region.SearchName}");
// Wait returns once Connected is seen. If the status sequence ends without it, FirstAsync errors
// and Wait throws.
sdk.Connect(region, new OpenVpnConnectionConfigurationBuilder().SetNetworkProtocol(NetworkProtocolType.Udp).Build())
    .Do(s => Console.WriteLine($"Status: {s}")).FirstAsync(s => s == ConnectionStatus.Connected).Wait();
Print(await position);

// Turns the kill switch on and then back off, printing the property after each set.
sdk.AllowOnlyVPNConnectivity = true;
Console.WriteLine($"Kill switch: {sdk.AllowOnlyVPNConnectivity}");
sdk.AllowOnlyVPNConnectivity = false;
Console.WriteLine($"Kill switch: {sdk.AllowOnlyVPNConnectivity}");

// A fresh task, created before Disconnect for the same reason as before Connect.
position = updated.FirstAsync().ToTask();
sdk.Disconnect().Do(s => Console.WriteLine($"Status: {s}")).Wait();
Print(await position);

sdk.Logout().Do(s => Console.WriteLine($"Logout: {s}")).Wait();
