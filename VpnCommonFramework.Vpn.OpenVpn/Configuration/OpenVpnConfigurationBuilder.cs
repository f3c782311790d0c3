using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using VpnCommonFramework.Extensions;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public class OpenVpnConfigurationBuilder : IVpnConfigurationBuilder<OpenVpnConfigurationBuilder>
    {
        private string _openVpnDirectory = "OpenVPN";
        private string _openVpnFileName = "openvpn.exe";
        private string _openVpnLogFileName = "openvpn.log";
        private string _configurationDirectory = "OpenVPN";
        private string _configurationFileName = "openvpn.config";
        private string _certificateFileName;
        private string _tlsAuthKeyFileName;
        private OpenVpnCompLzoType? _compLzo;
        private VpnUser _vpnUser;
        private Server _server;
        private TimeSpan _bandwidthUpdateRate = TimeSpan.FromSeconds(1);
        private OpenVpnAuthenticationHash _authenticationHash = OpenVpnAuthenticationHash.Sha256;

        private OpenVpnTlsCipher[] _tlsCipherAlgorithms =
        {
            OpenVpnTlsCipher.TlsDheRsaWithAes256CbcSha,
            OpenVpnTlsCipher.TlsDheDssWithAes256CbcSha,
            OpenVpnTlsCipher.TlsRsaWithAes256CbcSha
        };

        private OpenVpnScrambleMode _scrambleMode;
        private IPAddress[] _dnsAddresses;
        private int _logVerbosity = 3;
        private string _verifyX509Name;
        private X509NameVerificationType _x509NameVerificationType = X509NameVerificationType.Name;
        private int? _keyDirection;
        private int? _tunMtu;
        private string _redirectGatewayFlag;

        /// <summary>
        /// Which certificate to use to verify connections.
        /// </summary>
        public OpenVpnConfigurationBuilder SetCertificateFileName(string certificateFileName)
        {
            _certificateFileName = certificateFileName;
            return this;
        }

        /// <summary>
        /// Use specified TLS authentication key.
        /// </summary>
        public OpenVpnConfigurationBuilder SetTlsAuthKeyFileName(string tlsAuthKeyFileName)
        {
            _tlsAuthKeyFileName = tlsAuthKeyFileName;
            return this;
        }

        /// <summary>
        /// Obsolete. You can still set this, but it will have no effect. OpenVPN.exe logs to stdout. Use <see cref="OpenVpnConnection.OnLogMessage"/> instead.
        /// </summary>
        [Obsolete("OpenVpnLogFileName has been deprecated. Use OnLogMessage in IVpnConnection and provide your own logging handler.")]
        public OpenVpnConfigurationBuilder SetOpenVpnLogFileName(string openVpnLogFileName)
        {
            _openVpnLogFileName = openVpnLogFileName;
            return this;
        }

        /// <summary>
        /// Location of the OpenVPN.exe directory, relative to the .NET application.
        /// </summary>
        public OpenVpnConfigurationBuilder SetOpenVpnDirectory(string openVpnDirectory)
        {
            _openVpnDirectory = openVpnDirectory;
            return this;
        }

        /// <summary>
        /// File name of the OpenVPN executable.
        /// </summary>
        public OpenVpnConfigurationBuilder SetOpenVpnFileName(string openVpnFileName)
        {
            _openVpnFileName = openVpnFileName;
            return this;
        }

        /// <summary>
        /// Directory all the OpenVPN configs will be saved.
        /// Note that the OpenVPN.exe directory will have to have access to these files, set permissions in Designer.
        /// </summary>
        public OpenVpnConfigurationBuilder SetConfigurationDirectory(string configurationDirectory)
        {
            _configurationDirectory = configurationDirectory;
            return this;
        }

        /// <summary>
        /// File name for current OpenVPN configuration.
        /// </summary>
        public OpenVpnConfigurationBuilder SetConfigurationFileName(string configurationFileName)
        {
            _configurationFileName = configurationFileName;
            return this;
        }

        /// <summary>
        /// Configure LZO compression.
        /// </summary>
        [Obsolete("comp-lzo is deprecated in OpenVPN v2.4, it will be completely removed in v2.5")]
        public OpenVpnConfigurationBuilder SetCompLzo(OpenVpnCompLzoType compLzo)
        {
            _compLzo = compLzo;
            return this;
        }

        /// <summary>
        /// Set user credentials to use.
        /// </summary>
        public OpenVpnConfigurationBuilder SetCredentials(VpnUser vpnUser)
        {
            _vpnUser = vpnUser;
            return this;
        }

        /// <summary>
        /// OpenVPN server to connect to. To check OpenVPN servers use UI or <see cref="Server"/>
        /// </summary>
        public OpenVpnConfigurationBuilder SetServer(Server server)
        {
            _server = server;
            return this;
        }

        /// <summary>
        /// Sets the client's download and upload statistics update rate.
        /// Use 0 to disable statistics updates.
        /// </summary>
        public OpenVpnConfigurationBuilder SetBandwidthUpdateRate(TimeSpan bandwidthUpdateRate)
        {
            _bandwidthUpdateRate = bandwidthUpdateRate;
            return this;
        }

        /// <summary>
        /// Specify authentication hash.
        /// </summary>
        public OpenVpnConfigurationBuilder SetAuthenticationHash(OpenVpnAuthenticationHash authenticationHash)
        {
            _authenticationHash = authenticationHash;
            return this;
        }

        /// <summary>
        /// Specitf which TLS cipher algorithms should be used.
        /// </summary>
        public OpenVpnConfigurationBuilder SetTlsCipherAlgorithms(OpenVpnTlsCipher[] tlsCipherAlgorithms)
        {
            _tlsCipherAlgorithms = tlsCipherAlgorithms;
            return this;
        }

        /// <summary>
        /// Set packet scramble mode. See https://openvpn.net/index.php/open-source/documentation/howto.html#scramble for more details.
        /// Also it is highly recommended to enable Obfuscate mode on client if there are issues connecting to OpenVPN server.
        /// </summary>
        public OpenVpnConfigurationBuilder SetScrambleMode(OpenVpnScrambleMode scrambleMode)
        {
            _scrambleMode = scrambleMode;
            return this;
        }

        /// <summary>
        /// DNS server to use.
        /// </summary>
        public OpenVpnConfigurationBuilder SetDnsAddresses(IPAddress[] dnsAddresses)
        {
            _dnsAddresses = dnsAddresses;
            return this;
        }

        public OpenVpnConfigurationBuilder SetVerifyX509Name(string name, X509NameVerificationType type)
        {
            _verifyX509Name = name;
            _x509NameVerificationType = type;
            return this;
        }

        public OpenVpnConfigurationBuilder SetKeyDirection(int keyDirection)
        {
            _keyDirection = keyDirection;
            return this;
        }

        /// <summary>
        /// Set TUN/TAP device MTU.
        /// </summary>
        /// <param name="tunMtu">MTU Size in Bytes</param>
        public OpenVpnConfigurationBuilder SetTunMtu(int tunMtu)
        {
            _tunMtu = tunMtu;
            return this;
        }

        /// <summary>
        /// Setup gateway redirection. default: def1, possible: local, autolocal, def1, ...
        /// </summary>
        /// <param name="flag">Flag value for redirect-gateway option</param>
        public OpenVpnConfigurationBuilder SetRedirectGateway(string flag)
        {
            _redirectGatewayFlag = flag;
            return this;
        }

        /// <summary>
        /// Set log verbosity level. default: 3, possible values: 0-9.
        /// </summary>
        /// <param name="verbosity">Value for logging verbosity</param>
        public OpenVpnConfigurationBuilder SetLogVerbosity(int verbosity)
        {
            _logVerbosity = verbosity;
            return this;
        }

        public bool IsValid()
        {
            return _vpnUser?.Username != null &&
                   _vpnUser?.Password != null &&
                   _server?.IPAddress != null &&
                   !string.IsNullOrEmpty(_server?.Hostname) &&
                   _server?.Port > 0 &&
                   _server?.Cipher != null &&
                   _tlsCipherAlgorithms?.Length > 0 &&
                   (_scrambleMode != OpenVpnScrambleMode.XorMask && _scrambleMode != OpenVpnScrambleMode.Obfuscate || !string.IsNullOrEmpty(_server.PresharedKey)) &&
                   _server?.ConnectionType != null;
        }

        public OpenVpnConfiguration GetResult()
        {
            if (!IsValid())
                throw new InvalidOpenVpnConfigurationException();

            WriteConfigurationToFile();

            return new OpenVpnConfiguration
            {
                User = _vpnUser,
                ServerAddress = _server.IPAddress,
                ServerPort = _server.Port,
                Hostname = _server.Hostname,
                ServerCapacity = _server.Capacity,
                ServerPing = _server.Ping,
                ServerScheduledMaintenance = _server.ScheduledMaintenance,
                Protocol = _server.ProtocolType,
                BandwidthUpdateRate = _bandwidthUpdateRate,
                OpenVpnDirectory = _openVpnDirectory,
                ServerLocation = _server.Location,
                OpenVpnFileName = _openVpnFileName,
                OpenVpnLogFileName = _openVpnLogFileName,
                ConfigurationDirectory = _configurationDirectory,
                ConfigurationFileName = _configurationFileName,
                CertificateFileName = _certificateFileName,
                Cipher = _server.Cipher,
                TlsCipherAlgorithms = _tlsCipherAlgorithms,
                AuthenticationHash = _authenticationHash,
                ScrambleMode = _scrambleMode,
                ScramblePhrase = _server.PresharedKey,
                DnsAddresses = _dnsAddresses,
                Server = _server
            };
        }

        /// <summary>
        /// Create a new config file, overwriting anything previously there.
        /// </summary>
        private void WriteConfigurationToFile()
        {

            if (!Path.IsPathRooted(_openVpnDirectory)) _openVpnDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), _openVpnDirectory);
            if (!Path.IsPathRooted(_configurationDirectory)) _configurationDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), _configurationDirectory);

            var fullPath = Path.Combine(_configurationDirectory, _configurationFileName);
            var sb = new StringBuilder();

            sb.AppendLine("client");

            // Uses TUN virtual network device instead of Ethernet-bridges.
            // For TAP tunneling you'll need to install a TAP driver yourself.
            // https://github.com/OpenVPN/tap-windows6/blob/master/README.md
            sb.AppendLine("dev tun");

            sb.AppendLine($"remote {_server.IPAddress} {_server.Port} {_server.ProtocolType.ToVpnParameterValue().ToLower()}");

            // Always reconnects to same IP address, useful to avoid DNS resoultion each reconnection that causes long reconnect times.
            sb.AppendLine("resolv-retry infinite");

            // Do not bind to dynamic port.
            sb.AppendLine("nobind");

            // Once reconnected, do not re-read the pre-shared key and certificate file.
            sb.AppendLine("persist-key");

            // Once reconnected, do not re-open and close the TAP adaptor, just to save time on reconnect.
            sb.AppendLine("persist-tun");

            // Once reconnected, do not resolve any host names.
            sb.AppendLine("persist-remote-ip");

            // OpenVPN confirms that the server being connected has a server certificate:
            // one whose X509v3 key usage and extended key usage mark it for TLS server authentication.
            sb.AppendLine("remote-cert-tls server");

            // Use SIGTERM instead of SIGUSR1
            sb.AppendLine("remap-usr1 SIGTERM");

            // CA and TLS AUTH
            if (!string.IsNullOrEmpty(_certificateFileName))
            {
                // Must replace all backslashes for double \\
                sb.AppendLine(@"ca """ + Path.Combine(_configurationDirectory, _certificateFileName).Replace(@"\", @"\\") + @"""");
            }

            if (!string.IsNullOrEmpty(_tlsAuthKeyFileName))
            {
                // Must replace all backslashes for double \\
                sb.AppendLine(@"tls-auth """ + Path.Combine(_configurationDirectory, _tlsAuthKeyFileName).Replace(@"\", @"\\") + @"""");
            }

            if (_keyDirection.HasValue)
            {
                sb.AppendLine($"key-direction {_keyDirection}");
            }

            if (_tunMtu.HasValue)
            {
                sb.AppendLine($"tun-mtu {_tunMtu}");
            }

            if (_redirectGatewayFlag != null)
            {
                sb.AppendLine("redirect-gateway " + _redirectGatewayFlag);
            }

            if (_compLzo.HasValue)
            {
                sb.AppendLine(@"comp-lzo " + _compLzo.ToString().ToLower());
            }

            // Set verbosity level. Higher numbers get more detailed log messages.
            sb.AppendLine($"verb {_logVerbosity}");

            sb.AppendLine("auth " + _authenticationHash.ToVpnParameterValue());

            sb.AppendLine($"cipher {_server.Cipher}");

            // Set allowed TLS encryption protocols/ciphers
            sb.AppendLine("tls-cipher " + string.Join(":", _tlsCipherAlgorithms.Select(x => x.ToVpnParameterValue())));

            // Scramble
            if (_scrambleMode != OpenVpnScrambleMode.None)
            {
                if (_scrambleMode == OpenVpnScrambleMode.XorMask || _scrambleMode == OpenVpnScrambleMode.Obfuscate)
                {
                    sb.AppendLine("scramble " + _scrambleMode.ToVpnParameterValue() + " " + _server.PresharedKey);
                }
                else
                {
                    sb.AppendLine("scramble " + _scrambleMode.ToVpnParameterValue());
                }
            }

            // DNS leak protection
            // OpenVPN v2.4.7
            sb.AppendLine("block-outside-dns");

            // Verify server identity by its certificate; the name is quoted, as a subject holds spaces
            if (!string.IsNullOrEmpty(_verifyX509Name))
            {
                sb.AppendLine("verify-x509-name \"" + _verifyX509Name + "\" " + _x509NameVerificationType.ToVpnParameterValue());
            }

            // Auth username and password
            // Must replace all backslashes for double \\
            var authFileFullPath = Path.ChangeExtension(Path.Combine(_configurationDirectory, _configurationFileName), "auth");
            sb.AppendLine(@"auth-user-pass """ + authFileFullPath.Replace(@"\", @"\\") + @"""");

            if (!Directory.Exists(_configurationDirectory))
                Directory.CreateDirectory(_configurationDirectory);

            File.WriteAllText(fullPath, sb.ToString(), Encoding.Default);
            File.WriteAllLines(authFileFullPath, new[] { _vpnUser.Username, _vpnUser.Password });
        }
    }
}
