/*
 * Turns a chosen Server into a cold observable of connection states; each subscription makes one
 * connection. OpenVPN runs as a child process whose output is read line by line; IKEv2 is a RAS
 * phone-book entry that is dialled, then polled. Both send Connecting and then Connected, and end
 * with an error when the connection fails or drops. The CancellationTokenSource stops only a
 * connection still being made; disposing the subscription tears down any connection. Also installs
 * the TAP driver and recognises TAP adapters for FirewallManager.
 */
using DotRas;
using NLog;
using NLog.Config;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VpnCommonFramework;
using VpnCommonFramework.Network;
using VpnCommonFramework.Vpn;
using VpnCommonFramework.Vpn.OpenVpn;
using VpnCommonFramework.Vpn.OpenVpn.Configuration;
using VpnCommonFramework.Vpn.OpenVpn.Utilities;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;
using VpnSDK.Whitelabel.Entity;

namespace VpnSDK.Whitelabel.BusinessLogic
{
    /// <summary>
    /// Opens VPN connections: OpenVPN through its executable, IKEv2 through the RAS dialler; installs and finds the TAP adapter.
    /// </summary>
    internal class VpnConnectionManager
    {
        /// <summary>
        /// Run from the TAP driver directory given to Create.
        /// </summary>
        private const string TapInstallerFileName = "tapinstall.exe";
        private const string TapDriverInfFileName = "OemVista.inf";
        /// <summary>
        /// One fixed entry name, recreated for each IKEv2 connection.
        /// </summary>
        private const string RasEntryName = "VpnSDK IKEv2";
        /// <summary>
        /// The OpenVPN output line that marks the tunnel as up.
        /// </summary>
        private const string InitializationCompleted = "Initialization Sequence Completed";
        /// <summary>
        /// How often a live IKEv2 connection is checked for.
        /// </summary>
        private static readonly TimeSpan RasConnectionCheckInterval = TimeSpan.FromSeconds(1);

        // OpenVPN announces a signal as e.g. "SIGTERM[soft,auth-failure] received, process exiting".
        private static readonly Regex SignalLine = new Regex(@"SIG\w+\[(soft|hard),([\w-]*)\] received");

        private readonly Logger _logger;
        /// <summary>
        /// Full path of the OpenVPN executable; its directory becomes the process's working
        /// directory.
        /// </summary>
        private readonly string _openVpnPath;
        private readonly string _tapDriverPath;
        private readonly SdkConfiguration _configuration;

        private VpnConnectionManager(LoggingConfiguration loggingConfiguration, string openVpnPath, string tapDriverPath, SdkConfiguration configuration)
        {
            _logger = (loggingConfiguration?.LogFactory ?? LogManager.LogFactory).GetLogger(nameof(VpnConnectionManager));
            _openVpnPath = openVpnPath;
            _tapDriverPath = tapDriverPath;
            _configuration = configuration;
        }

        /// <summary>
        /// The configuration's OpenVPN settings name the certificate, the config file and the TAP adapter; its RAS
        /// settings the IKEv2 device.
        /// </summary>
        public static VpnConnectionManager Create(LoggingConfiguration loggingConfiguration, string openVpnPath, string tapDriverPath, SdkConfiguration configuration)
            => new VpnConnectionManager(loggingConfiguration, openVpnPath, tapDriverPath, configuration);

        /// <summary>
        /// Connects to the server; the subscription's disposal ends the connection, the cancellation aborts it while connecting.
        /// </summary>
        public IObservable<ConnectionStatus> Connect(Server server, CancellationTokenSource cancellation, IUser user)
        {
            // Only a WhitelabelUser carries VPN credentials; any other IUser, or null, connects
            // with none.
            VpnUser vpnUser = (user as WhitelabelUser)?.VpnUser;

            // Every type except Ikev2, scrambled or not, goes through OpenVPN. The token is taken
            // from the source here, so cancelling the source later still reaches the connection.
            return OnCallersContext(server.ConnectionType == ConnectionType.Ikev2
                ? ConnectIkev2(server, cancellation.Token, vpnUser)
                : ConnectOpenVpn(server, cancellation.Token, vpnUser));
        }

        // The app's handlers touch its windows: results come back on the caller's context (its UI thread) where it has one,
        // in their order whatever the context does with what is posted to it.
        private static IObservable<T> OnCallersContext<T>(IObservable<T> source)
            => SynchronizationContext.Current is SynchronizationContext context ? source.ObserveOn(new SynchronizationContextScheduler(context)) : source;

        /// <summary>
        /// Observable.Create defers everything: nothing starts before subscription, and each
        /// subscription starts its own process.
        /// </summary>
        private IObservable<ConnectionStatus> ConnectOpenVpn(Server server, CancellationToken cancellation, VpnUser vpnUser)
            => Observable.Create<ConnectionStatus>(observer =>
            {
                // A missing executable fails before Connecting is sent.
                if (!File.Exists(_openVpnPath))
                {
                    observer.OnError(new OpenVpnNotFoundException("OpenVPN not found: " + _openVpnPath));
                    return Disposable.Empty;
                }

                // Sent before the configuration is built, so a build failure below arrives after
                // Connecting.
                observer.OnNext(ConnectionStatus.Connecting);

                string directory = Path.GetDirectoryName(_openVpnPath);
                // When no public OpenVPN settings were given, reading them throws inside the try
                // below and reaches the subscriber as an error.
                VpnSDK.Public.OpenVpnConfiguration settings = _configuration.OpenVpnConfiguration;
                OpenVpnConfiguration configuration;
                try
                {
                    configuration = new OpenVpnConfigurationBuilder()
                        .SetOpenVpnDirectory(directory)
                        .SetOpenVpnFileName(Path.GetFileName(_openVpnPath))
                        .SetConfigurationDirectory(_configuration.GetOpenVpnConfigDirectory())
                        .SetConfigurationFileName(settings.OpenVpnConfigFileName ?? "openvpn.config")
                        .SetCertificateFileName(settings.OpenVpnCertificateFileName)
                        .SetServer(server)
                        .SetCredentials(vpnUser)
                        .SetScrambleMode(server.ConnectionType == ConnectionType.OpenVpnTcpScramble ? OpenVpnScrambleMode.Obfuscate : OpenVpnScrambleMode.None)
                        .GetResult();
                }
                catch (Exception x)
                {
                    observer.OnError(x);
                    return Disposable.Empty;
                }

                // Standard output is redirected so the reader task below can watch for the
                // completion and signal lines.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(_openVpnPath, $"--config \"{Path.Combine(configuration.ConfigurationDirectory, configuration.ConfigurationFileName)}\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        WorkingDirectory = directory
                    }
                };

                try
                {
                    process.Start();
                }
                catch (Win32Exception x)
                {
                    observer.OnError(new OpenVpnCantExecuteException("OpenVPN could not be started.", x));
                    return Disposable.Empty;
                }

                // gate orders the reader task, the cancellation callback and disposal; connected
                // and ended are read and written only under it.
                var gate = new object();
                bool connected = false, ended = false;

                // Idempotent: only the first caller kills the process, and the kill happens after
                // the lock is released.
                void End()
                {
                    lock (gate)
                    {
                        if (ended) return;
                        ended = true;
                    }

                    try
                    {
                        // Kill throws InvalidOperationException when the process has already
                        // exited.
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // Already exited.
                    }
                }

                // If the token is already cancelled, Register runs this callback at once, before
                // the reader task starts. Monitor locks are reentrant, so End can take gate again
                // from inside it.
                CancellationTokenRegistration registration = cancellation.Register(() =>
                {
                    lock (gate)
                    {
                        // After Connected, cancellation is ignored, and only disposal ends the
                        // connection.
                        if (connected || ended) return;
                        End();
                        observer.OnNext(ConnectionStatus.Disconnected);
                        observer.OnCompleted();
                    }
                });

                // ReadLine returns null once OpenVPN closes its output, which ends the loop.
                Task.Run(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        _logger.Info(line);

                        // For the line in the comment above, group 1 is soft and group 2 is
                        // auth-failure, the reason SignalException maps.
                        Match signal = SignalLine.Match(line);
                        lock (gate)
                        {
                            // Once ended, no line produces a further notification.
                            if (ended) return;
                            // Each occurrence of the line sends Connected.
                            if (line.Contains(InitializationCompleted))
                            {
                                connected = true;
                                observer.OnNext(ConnectionStatus.Connected);
                            }
                            else if (signal.Success)
                            {
                                // Reading stops here; the process is killed only through End.
                                observer.OnError(SignalException(signal.Groups[2].Value));
                                return;
                            }
                        }
                    }

                    // Reached when the output closes without a signal line. An exit that End did
                    // not cause is reported with the exit code.
                    process.WaitForExit();
                    lock (gate)
                    {
                        if (!ended) observer.OnError(new OpenVpnDiedException("OpenVPN exited with code " + process.ExitCode));
                    }
                }).ContinueWith(t => process.Dispose());

                // Unregisters the cancellation first, so its callback no longer fires, then ends
                // the process.
                return Disposable.Create(() =>
                {
                    registration.Dispose();
                    End();
                });
            });

        /// <summary>
        /// Refused credentials and timeouts get their own exception types; any other reason gets a
        /// generic signal exception carrying its text.
        /// </summary>
        private static Exception SignalException(string reason)
        {
            switch (reason)
            {
                case OpenVpnSignal.AUTH_FAILURE:
                    return new VpnAuthenticationException("The VPN server refused the credentials.");
                case OpenVpnSignal.CONNECTION_TIMEOUT:
                    return new VpnTimeoutException("The VPN server stopped answering.");
                default:
                    return new OpenVpnSignalException("OpenVPN ended on signal " + reason);
            }
        }

        /// <summary>
        /// This async overload's token is cancelled when the subscription is disposed; an exception
        /// thrown in the body reaches the subscriber as OnError.
        /// </summary>
        private IObservable<ConnectionStatus> ConnectIkev2(Server server, CancellationToken cancellation, VpnUser vpnUser)
            => Observable.Create<ConnectionStatus>(async (observer, token) =>
            {
                observer.OnNext(ConnectionStatus.Connecting);

                // The current user's phone book.
                string phoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
                using (var phoneBook = new RasPhoneBook())
                {
                    phoneBook.Open(phoneBookPath);
                    // The earlier entry of this name is removed first, so the entry points at this
                    // server.
                    phoneBook.Entries.Remove(RasEntryName);
                    // IKEv2 only, to the server's IP address, on the RAS device with the
                    // configured description, which is null when no RasConfiguration was set.
                    phoneBook.Entries.Add(RasEntry.CreateVpnEntry(RasEntryName, server.IPAddress.ToString(), RasVpnStrategy.IkeV2Only, RasDevice.Create(_configuration.RasConfiguration?.RasDeviceDescription, RasDeviceType.Vpn)));
                }

                RasHandle handle;
                using (var dialer = new RasDialer { EntryName = RasEntryName, PhoneBookPath = phoneBookPath, Credentials = new NetworkCredential(vpnUser?.Username, vpnUser?.Password) })
                {
                    // Dial blocks, so it runs on the thread pool; its failures end the observable
                    // with an error.
                    handle = await Task.Run(() => dialer.Dial());
                }

                // The caller's token is checked only after dialling, so a cancel during Dial takes
                // effect here by hanging up the new connection.
                if (cancellation.IsCancellationRequested)
                {
                    HangUp(handle);
                    observer.OnNext(ConnectionStatus.Disconnected);
                    observer.OnCompleted();
                    return;
                }

                observer.OnNext(ConnectionStatus.Connected);

                // A dropped connection leaves the active ones: it is looked for there, as the OpenVPN path watches its process.
                try
                {
                    while (RasConnection.GetActiveConnections().Any(c => c.Handle == handle))
                    {
                        await Task.Delay(RasConnectionCheckInterval, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Disposal cancels token, which interrupts the delay; the connection is hung
                    // up and the task returns without an error.
                    HangUp(handle);
                    return;
                }

                // Reached only when the handle leaves the active connections without disposal.
                throw new VpnException("The IKEv2 connection was lost.");
            });

        /// <summary>
        /// Finds the handle among the active connections; when it is gone, nothing happens.
        /// </summary>
        private static void HangUp(RasHandle handle)
            => RasConnection.GetActiveConnections().FirstOrDefault(c => c.Handle == handle)?.HangUp();

        /// <summary>
        /// Blocks on the interface list; a null list counts as not installed.
        /// </summary>
        public bool IsTapDriverInstalled()
            => Task.Run(NetworkInterfacesHelper.GetAllNetworkInterfaces).Result?.Any(a => IsTapAdapter(a, _configuration)) == true;

        /// <summary>
        /// False without OpenVPN settings. Otherwise an adapter matches by description prefix, when
        /// one is configured, or by exact name; for example, the prefix TAP Adapter matches TAP
        /// Adapter #2.
        /// </summary>
        internal static bool IsTapAdapter(NetworkInterface adapter, SdkConfiguration configuration)
            => configuration.OpenVpnConfiguration is VpnSDK.Public.OpenVpnConfiguration settings
               && (settings.TapDeviceDescription != null && adapter.Description.StartsWith(settings.TapDeviceDescription) || adapter.Name == settings.TapDeviceName);

        /// <summary>
        /// Runs the TAP driver installer; reports whether the adapter is there afterwards.
        /// </summary>
        public IObservable<bool> InstallTapDriver()
            => OnCallersContext(Observable.Start(() =>
            {
                // Observable.Start runs this in the background. It runs tapinstall.exe install
                // with the quoted INF path and the configured TAP device name, in the driver
                // directory.
                var startInfo = new ProcessStartInfo(Path.Combine(_tapDriverPath, TapInstallerFileName), $"install \"{Path.Combine(_tapDriverPath, TapDriverInfFileName)}\" {_configuration.OpenVpnConfiguration?.TapDeviceName}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = _tapDriverPath
                };

                try
                {
                    using (Process installer = Process.Start(startInfo))
                    {
                        installer.WaitForExit();
                        _logger.Info("TAP driver installer exited with code " + installer.ExitCode);
                        // True only when the installer exits with 0 and a matching adapter is
                        // found afterwards.
                        return installer.ExitCode == 0 && IsTapDriverInstalled();
                    }
                }
                catch (Win32Exception x)
                {
                    // A failure to start is logged and returned as false, not as an error.
                    _logger.Error(x, "TAP driver installer could not be started.");
                    return false;
                }
            }));
    }
}
