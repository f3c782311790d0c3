/*
 * Holds the SDK's settings and turns them into paths and VPN availability on this machine.
 * Relative OpenVPN directories are resolved against the application's base directory through
 * FromApplication. The API address comes from VPNSDK_API_URL when that variable is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VpnSDK.Public;
using VpnSDK.Public.Enums;

namespace VpnSDK.Whitelabel
{
    /// <summary>
    /// The settings SDKBuilder collects, and what follows from them on this machine.
    /// </summary>
    internal class SdkConfiguration
    {
        /// <summary>
        /// The environment variable holding the VPN API's base address.
        /// </summary>
        internal const string ApiUrlVariable = "VPNSDK_API_URL";

        internal string ApiKey { get; set; }
        internal string ApplicationName { get; set; }
        internal string AuthenticationToken { get; set; }
        internal string LogFilesPath { get; set; }
        internal OpenVpnConfiguration OpenVpnConfiguration { get; set; }
        internal RasConfiguration RasConfiguration { get; set; }

        internal Uri ApiBaseAddress { get; set; } = new Uri((Environment.GetEnvironmentVariable(ApiUrlVariable) ?? "http://127.0.0.1:5080/").TrimEnd('/') + "/");

        internal string GetLogFilePath() => LogFilesPath;

        /// <summary>
        /// Null when there is no configuration or no executable name. A null directory puts the
        /// file directly in the base directory.
        /// </summary>
        internal string GetOpenVpnPath()
            => OpenVpnConfiguration?.OpenVpnExecutableFileName == null ? null : Path.Combine(FromApplication(OpenVpnConfiguration.OpenVpnDirectory), OpenVpnConfiguration.OpenVpnExecutableFileName);

        internal string GetOpenVpnConfigDirectory()
            => OpenVpnConfiguration == null ? null : FromApplication(OpenVpnConfiguration.OpenVpnConfigDirectory);

        /// <summary>
        /// The TAP driver's files lie in the "driver" folder of the OpenVPN directory.
        /// </summary>
        internal string GetTapDriverPath()
            => OpenVpnConfiguration == null ? null : Path.Combine(FromApplication(OpenVpnConfiguration.OpenVpnDirectory), "driver");

        /// <summary>
        /// A null OpenVPN path gives false, since File.Exists returns false for null. IKEv2 counts
        /// as available only when a RAS device description is configured.
        /// </summary>
        internal Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes() => new Dictionary<NetworkConnectionType, bool>
        {
            [NetworkConnectionType.OpenVpn] = File.Exists(GetOpenVpnPath()),
            [NetworkConnectionType.Ikev2] = !string.IsNullOrEmpty(RasConfiguration?.RasDeviceDescription)
        };

        /// <summary>
        /// Path.Combine returns the directory unchanged when it is absolute, so only relative
        /// directories end up under the base directory.
        /// </summary>
        private static string FromApplication(string directory)
            => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, directory ?? string.Empty);
    }
}
