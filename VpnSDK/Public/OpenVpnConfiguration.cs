namespace VpnSDK.Public
{
    /// <summary>
    /// Where the OpenVPN program, its files and the TAP adapter are; directories are relative to the application.
    /// </summary>
    public class OpenVpnConfiguration
    {
        public string OpenVpnCertificateFileName { get; set; }
        public string OpenVpnDirectory { get; set; }
        public string OpenVpnExecutableFileName { get; set; }
        public string OpenVpnConfigDirectory { get; set; }
        public string OpenVpnConfigFileName { get; set; }
        public string OpenVpnLogFileName { get; set; }
        public string TapDeviceDescription { get; set; }
        public string TapDeviceName { get; set; }
    }
}
