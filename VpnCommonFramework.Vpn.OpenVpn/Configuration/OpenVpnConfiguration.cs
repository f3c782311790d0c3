/*
 * A plain settings bag for starting an OpenVPN connection: the server to reach, the user's
 * credentials, protocol, cipher and scramble options, file and directory paths, and DNS addresses.
 * It holds no logic and checks nothing; InvalidOpenVpnConfigurationException names server,
 * credentials, cipher and scramble key as what a complete configuration needs. ServerAddress,
 * Hostname and the Server* properties repeat data that Server also carries, and each copy is set
 * on its own.
 */
using System;
using System.Net;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public class OpenVpnConfiguration
    {
        public VpnUser User { get; set; }
        public IPAddress ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string Hostname { get; set; }
        public int ServerCapacity { get; set; }
        public int ServerPing { get; set; }
        public DateTime? ServerScheduledMaintenance { get; set; }
        public ProtocolType Protocol { get; set; }
        public TimeSpan BandwidthUpdateRate { get; set; }
        public string OpenVpnDirectory { get; set; }
        public Location ServerLocation { get; set; }
        public string OpenVpnFileName { get; set; }
        public string OpenVpnLogFileName { get; set; }
        public string ConfigurationDirectory { get; set; }
        public string ConfigurationFileName { get; set; }
        public string CertificateFileName { get; set; }
        public string Cipher { get; set; }
        public OpenVpnTlsCipher[] TlsCipherAlgorithms { get; set; }
        public OpenVpnAuthenticationHash AuthenticationHash { get; set; }
        public OpenVpnScrambleMode ScrambleMode { get; set; }
        public string ScramblePhrase { get; set; }
        public IPAddress[] DnsAddresses { get; set; }
        public Server Server { get; set; }
    }
}
