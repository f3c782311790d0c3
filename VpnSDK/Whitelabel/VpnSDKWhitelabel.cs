/*
 * Exposes the SDK's login, connection, location and position features by coordinating an API
 * manager, a VPN connection manager and an optional firewall manager, all built in the constructor
 * from the SDK configuration and the shared NLog configuration. Login stores the returned user
 * through SetUser, which initializes the firewall on the first non-null user and applies the two
 * traffic flags kept until then; Logout clears the user, drops any live connection subscription
 * and resets the firewall. Connect validates the protocol and server, refuses overlapping attempts
 * through a volatile flag, and relays each distinct status to the caller and the firewall,
 * refreshing position info once connected. Location refreshes, position changes and account
 * changes reach callers as shared observables whose source runs only while someone is subscribed.
 */
using DynamicData;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using VpnCommonFramework;
using VpnCommonFramework.Api;
using VpnCommonFramework.Api.WhitelabelVpn.Entities;
using VpnCommonFramework.Network;
using VpnSDK.Public;
using VpnSDK.Public.Entities;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Messages;
using System.Reflection;

using VpnCommonFramework.Vpn;
using DotRas;
using VpnSDK.Whitelabel.Entity;
using VpnSDK.Whitelabel.BusinessLogic;
using VpnCommonFramework.Common;

namespace VpnSDK.Whitelabel
{
    internal class VpnSDKWhitelabel : ISDK
    {
        private readonly Logger _logger;

        private readonly ApiManager _apiManager;
        private readonly VpnConnectionManager _connectionManager;

        private readonly SdkConfiguration _configuration;
        /// <summary>
        /// Stays null when creation fails in the constructor; every use goes through a
        /// null-conditional call, so firewall behaviour is skipped rather than failing.
        /// </summary>
        private FirewallManager _firewall;

        /// <summary>
        /// Created per Connect call, cancelled by CancelConnectionProcess, and disposed and nulled
        /// when that connection's status stream terminates or is disposed.
        /// </summary>
        private CancellationTokenSource _connectCancellation;

        /// <summary>
        /// Subscription to the connection manager's status stream; Disconnect, Logout and the
        /// stream's own error or completion dispose and null it.
        /// </summary>
        private IDisposable _connectionSubscription;

        /// <summary>
        /// Both traffic flags are kept even without a user, so SetUser can push them into the
        /// firewall when it is initialized on login.
        /// </summary>
        private bool _allowOnlyVpnConnectivity;
        private bool _allowLanTraffic;
        /// <summary>
        /// Set on the calling thread in Connect and cleared in the status stream's Finally
        /// callback, which may run on another thread.
        /// </summary>
        private volatile bool _isConnecting;
        /// <summary>
        /// Each UpdatePositionInfoAsync call cancels the previous source before making a new one,
        /// so only the latest lookup holds a live token.
        /// </summary>
        private CancellationTokenSource _positionCancellation;
        private IUser _user;

        private SourceList<ILocation> _locationsList;
        private IConnectableObservable<ConnectionStatus> _connectionStatus;

        /// <summary>
        /// These private events back WhenUserLocationChanged and WhenAccountInfoChanged; raising
        /// one with no subscriber does nothing.
        /// </summary>
        private event Action<PositionInfoEventArgs> PositionInfoChanged;
        private event Action<IUser> AccountInfoChanged;

        internal VpnSDKWhitelabel(SdkConfiguration configuration)
        {
            _logger = LogManager.GetLogger(StringTable.Get(0));

            _configuration = configuration;

            // Logging is configured before the managers are created, because each of them is
            // handed LogManager.Configuration.
            ConfigureLogging(_configuration.GetLogFilePath());

            _logger.Info(string.Format(StringTable.Get(28), Assembly.GetExecutingAssembly().GetName().Version));
            _logger.Info(StringTable.Get(88));

            _apiManager = ApiManager.Create(LogManager.Configuration, configuration);

            // A firewall creation failure is logged and swallowed, so the SDK still works, only
            // without firewall control.
            try
            {
                _firewall = FirewallManager.Create(LogManager.Configuration, _configuration);
            }
            catch (Exception e)
            {
                _logger.Error(e, StringTable.Get(150));
            }

            _connectionManager = VpnConnectionManager.Create(LogManager.Configuration, configuration.GetOpenVpnPath(), configuration.GetTapDriverPath(), configuration);

            _logger.Info(StringTable.Get(222));

            // Both lists are taken once from the API manager and the same instances are returned
            // by RegionsList and GetLocationsList afterwards.
            RegionsList = _apiManager.GetRegionsList();

            SetLocationsList(_apiManager.GetLocationsList());

            // RefCount (Rx.Net) on an observable subscribes to the source (inner) observable at the time when the first observer (Subscriber) is Subscribed, 
            // and unsubscribes at the time when the last observer is Unsubscribed.

            WhenLocationListChanged = CreateLocationListRefresher().Publish().RefCount();
            // Publish().RefCount() shares one event handler among all subscribers; nothing is
            // replayed, so a late subscriber misses earlier changes.
            WhenUserLocationChanged = Observable.FromEvent<PositionInfoEventArgs>(h => PositionInfoChanged += h, h => PositionInfoChanged -= h).Publish().RefCount();
            WhenAccountInfoChanged = Observable.FromEvent<IUser>(h => AccountInfoChanged += h, h => AccountInfoChanged -= h).Publish().RefCount();

            _logger.Info(StringTable.Get(288));
            // Check if all arguments are provided, just as sanity check, output warnings otherwise we have problems later
            if (configuration.GetOpenVpnPath() == null) { _logger.Warn(StringTable.Get(336)); }
            if (configuration.GetTapDriverPath() == null) { _logger.Warn(StringTable.Get(456)); }
            if (configuration.GetLogFilePath() == null) { _logger.Warn(StringTable.Get(578)); }
        }

        public IObservable<RefreshLocationListMessage> WhenLocationListChanged { get; internal set; }

        public IObservable<PositionInfoEventArgs> WhenUserLocationChanged { get; internal set; }

        public IObservable<IUser> WhenAccountInfoChanged { get; internal set; }

        public SourceList<ILocation> GetLocationsList() => _locationsList;

        internal void SetLocationsList(SourceList<ILocation> locationsList) => _locationsList = locationsList;

        public SourceList<ILocation> RegionsList { get; internal set; }

        public IUser GetUser() => _user;

        internal void SetUser(IUser user)
        {
            // The firewall is initialized only on the change from no user to a user, so a repeated
            // login does not reinitialize it, and flags set before login are applied here.
            if (user != null && _user == null && _firewall != null)
            {
                _firewall.Initialize();

                _firewall.SetAllowOnlyVpnConnectivity(_allowOnlyVpnConnectivity);
                _firewall.SetAllowLanTraffic(_allowLanTraffic);
            }

            // Raised only when the new user differs by Equals from the stored one; logging in
            // again as an equal user raises no account change.
            if (user != null && !user.Equals(_user))
            {
                AccountInfoChanged?.Invoke(user);
            }

            // When a new user object arrives without an access token, both tokens are carried over
            // from the previous user, so an updated profile keeps the session.
            if (user is WhitelabelUser newUser
            && _user is WhitelabelUser oldUser
            && string.IsNullOrEmpty(newUser.GetAccessToken()))
            {
                newUser.SetAccessToken(oldUser.GetAccessToken());
                newUser.SetRefreshToken(oldUser.GetRefreshToken());
            }

            // Passing null clears the user; that is how Logout ends the session, and it lets the
            // next non-null user initialize the firewall again.
            _user = user;
        }

        public IConnectableObservable<ConnectionStatus> GetConnectionStatus()
            => _connectionStatus;

        internal void SetConnectionStatus(IConnectableObservable<ConnectionStatus> connectionStatus)
            => _connectionStatus = connectionStatus;

        public bool AllowOnlyVPNConnectivity
        {
            get => _allowOnlyVpnConnectivity;
            set
            {
                _allowOnlyVpnConnectivity = value;

                // Without a user the firewall is not initialized yet, so the value is only stored
                // and applied later by SetUser.
                if (GetUser() != null)
                {
                    _firewall?.SetAllowOnlyVpnConnectivity(value);
                }
            }
        }

        public bool TapDriverInstalled => _connectionManager.IsTapDriverInstalled();

        public bool AllowLANTraffic
        {
            get => _allowLanTraffic;
            set
            {
                _allowLanTraffic = value;

                if (GetUser() != null)
                {
                    _firewall?.SetAllowLanTraffic(value);
                }
            }
        }

        /// <summary>
        /// The login runs on each subscription: it emits Authenticating, then Authenticated and
        /// completes, or ends with an error.
        /// </summary>
        public IObservable<AuthenticationStatus> Login(string username, string password)
            => Observable.Create<AuthenticationStatus>(async observer =>
            {
                observer.OnNext(AuthenticationStatus.Authenticating);
                try
                {
                    // An existing session first gets a position refresh; any failure there is only
                    // logged so the login itself still proceeds.
                    if (GetUser() != null)
                    {
                        try
                        {
                            await UpdatePositionInfoAsync();
                        }
                        catch (Exception x)
                        {
                            _logger.Warn(x, StringTable.Get(2014));
                        }
                    }

                    SetUser(await _apiManager.LoginAsync(username, password));

                    observer.OnNext(AuthenticationStatus.Authenticated);

                    _logger.Info(StringTable.Get(2118));

                    observer.OnCompleted();
                }
                catch (Exception x)
                {
                    _logger.Error(x, StringTable.Get(2178));

                    // For API failures the response body and the headers whose name matches a
                    // given string are logged to help diagnosis.
                    if (x is ApiException ax)
                    {
                        _logger.Info(StringTable.Get(2266) + ax.ResponseBody);

                        ax.Headers?.Where(i => i.Name.Equals(StringTable.Get(2414))).ToList() .ForEach(h => _logger.Info(h.Name + StringTable.Get(1968) + h.Value.Replace(StringTable.Get(1976), StringTable.Get(2002))));
                    }

                    // No-content and invalid-response failures reach subscribers as an API
                    // exception rather than an authentication exception, since Observable.Create
                    // ignores notifications after the first terminal one.
                    if (x is ApiNoContentException || x is ApiInvalidResponseException)
                    {
                        observer.OnError(new VpnSDKAPIException((StringTable.Get(2298)), x));
                    }

                    observer.OnError(new VpnSDKAuthenticationException((StringTable.Get(2376)), x));
                }

                // Disposing the caller's subscription does not cancel the login request already in
                // flight.
                return Disposable.Empty;
            });

        public IObservable<AuthenticationStatus> Logout()
            => Observable.Create<AuthenticationStatus>(observer =>
            {
                SetUser(null);

                observer.OnNext(AuthenticationStatus.NotAuthenticated);

                // Disposing the subscription also runs its Finally callback, which disposes the
                // cancellation source and clears the connecting flag.
                _connectionSubscription?.Dispose();
                _connectionSubscription = null;

                _firewall?.Reset();

                _logger.Info(StringTable.Get(1728));

                observer.OnCompleted();

                return Disposable.Empty;
            });

        public IObservable<ConnectionStatus> Connect(ILocation location, IConnectionConfiguration configuration)
        {
            // The protocol must be present and mapped to true; a type mapped to false throws just
            // like a missing one, synchronously rather than through the observable.
            if (!GetAvailableVpnTypes().ContainsKey(configuration.ConnectionType) || !GetAvailableVpnTypes()[configuration.ConnectionType])
            {
                throw new VpnSDKUnsupportedProtocolException(string.Format(StringTable.Get(642), configuration.ConnectionType));
            }

            Server serverToConnect = _apiManager.GetServer(location, configuration);

            if (serverToConnect == null)
            {
                _logger.Fatal(StringTable.Get(688));
                // A missing server is reported through the returned observable rather than thrown.
                return Observable.Throw<ConnectionStatus>(new VpnSDKNullLocationException(StringTable.Get(688)));
            }

            // A call while a connection is under way or still ending leaves that one be: the
            // caller gets a sequence that ends at once.
            if (_isConnecting)
            {
                // Here the flag is tested only after the protocol check and the server lookup, so
                // those still run for a call that is turned away.
                return Observable.Empty<ConnectionStatus>();
            }

            // The flag, the cancellation source and the firewall's Connecting state are all set
            // when Connect is called, before anyone subscribes.
            _isConnecting = true;

            _connectCancellation = new CancellationTokenSource();

            _firewall?.UpdateConnectionStatus(ConnectionStatus.Connecting, serverToConnect);

            return Observable.Create<ConnectionStatus>(observer =>
            {
                // DistinctUntilChanged drops repeated statuses, so the caller and the firewall see
                // each change once; the cancellation source passed in lets CancelConnectionProcess
                // abort the attempt.
                _connectionSubscription = _connectionManager.Connect(serverToConnect, _connectCancellation, GetUser()).DistinctUntilChanged().Finally(() =>
                 {
                     // The flag is cleared last, so a new Connect cannot set its cancellation before
                     // this one's is disposed and cleared.
                     _connectCancellation.Dispose();
                     _connectCancellation = null;
                     _isConnecting = false;
                 }).Subscribe(async status =>
                 {
                     // The caller sees the status before the firewall is updated; on Connected,
                     // position info uses the server's location while the IP comes from the geo
                     // lookup.
                     observer.OnNext(status);

                     _firewall?.UpdateConnectionStatus(status, serverToConnect);

                     if (status == ConnectionStatus.Connected)
                     {
                         await UpdatePositionInfoAsync(serverToConnect.Location);
                     }
                 }, x =>
                 {
                     // On failure the subscription is dropped and the firewall is told Failed
                     // before the error is mapped for the caller.
                     _connectionSubscription?.Dispose();
                     _connectionSubscription = null;

                     _firewall?.UpdateConnectionStatus(ConnectionStatus.Failed, serverToConnect);

                     // SDK exceptions pass through unchanged; VPN authentication failures carry
                     // their HResult, RAS dial failures carry their error code and HResult, and
                     // anything else becomes a generic connection exception with its HResult.
                     if (x is VpnSDKBaseException)
                     {
                         observer.OnError(x);
                     }
                     else if (x is VpnAuthenticationException vpnException)
                     {
                         observer.OnError(new VpnSDKVPNAuthenticationException(string.Format(StringTable.Get(2426), vpnException.HResult), vpnException));
                     }
                     else if (x is RasDialException dialEx)
                     {
                         observer.OnError(new VpnSDKConnectionException(string.Format(StringTable.Get(2498), dialEx.ErrorCode, dialEx.HResult), x));
                     }
                     else
                     {
                         observer.OnError(new VpnSDKConnectionException(string.Format(StringTable.Get(2622), x.HResult), x));
                     }
                 }, () =>
                 {
                     _connectionSubscription?.Dispose();
                     _connectionSubscription = null;

                     observer.OnCompleted();
                 });

                // Disposing the caller's subscription leaves the connection running; Disconnect or
                // CancelConnectionProcess are the ways to stop it.
                return Disposable.Empty;
            });
        }

        public IObservable<bool> InstallTapDriver()
            => _connectionManager.InstallTapDriver();

        /// <summary>
        /// Does nothing when no attempt is under way or its cancellation was already requested.
        /// </summary>
        public void CancelConnectionProcess()
        {
            if (_connectCancellation != null && !_connectCancellation.IsCancellationRequested)
            {
                _connectCancellation.Cancel();
            }
        }

        public Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes() => _configuration.GetAvailableVpnTypes();

        /// <summary>
        /// Disconnecting and Disconnected are emitted in order and the sequence completes before
        /// the position refresh runs, so the caller does not wait for the geo lookup.
        /// </summary>
        public IObservable<ConnectionStatus> Disconnect()
            => Observable.Create<ConnectionStatus>(async observer =>
            {
                observer.OnNext(ConnectionStatus.Disconnecting);

                _connectionSubscription?.Dispose();
                _connectionSubscription = null;

                // The firewall gets no server here, unlike the calls made during Connect.
                _firewall?.UpdateConnectionStatus(ConnectionStatus.Disconnected, null);

                observer.OnNext(ConnectionStatus.Disconnected);

                observer.OnCompleted();

                await UpdatePositionInfoAsync();

                return Disposable.Empty;
            });

        /// <summary>
        /// Virtual so a derived type can change how position updates are raised; the base version
        /// feeds WhenUserLocationChanged.
        /// </summary>
        internal virtual void OnPositionInfoChanged(PositionInfoEventArgs args) => PositionInfoChanged?.Invoke(args);

        private async Task UpdatePositionInfoAsync(Location location = null)
        {
            // Updating is always sent first; if the lookup returns null, no Updated event follows
            // it.
            OnPositionInfoChanged(new PositionInfoEventArgs { Status = PositionInfoStatus.Updating });

            if (_positionCancellation != null && !_positionCancellation.IsCancellationRequested)
            {
                _positionCancellation.Cancel();
            }

            _positionCancellation = new CancellationTokenSource();

            IpGeoEntity ipGeoEntity = await _apiManager.GetIpGeoAsync(_positionCancellation.Token);

            if (ipGeoEntity != null)
            {
                IPAddress ip = IPAddress.None;

                // When the text does not parse, TryParse sets the address to null, so the event
                // then carries a null IP rather than IPAddress.None.
                IPAddress.TryParse(ipGeoEntity.ip, out ip);

                // A supplied location, the connected server's, replaces the looked-up city,
                // country and coordinates, but the IP always comes from the lookup.
                if (location != null)
                {
                    OnPositionInfoChanged(new PositionInfoEventArgs { Status = PositionInfoStatus.Updated, City = location.City, Country = location.Country, CountryCode = location.CountryCode, Longitude = location.Longitude, Latitude = location.Latitude, IPAddress = ip });
                }
                else
                {
                    OnPositionInfoChanged(new PositionInfoEventArgs { Status = PositionInfoStatus.Updated, City = ipGeoEntity.Location.City, Country = ipGeoEntity.Location.Country, CountryCode = ipGeoEntity.Location.CountryCode, Longitude = ipGeoEntity.Location.Longitude, Latitude = ipGeoEntity.Location.Latitude, IPAddress = ip });
                }
            }
        }

        /// <summary>
        /// Each subscription starts its own timer; through Publish().RefCount() only one refresher
        /// runs while WhenLocationListChanged has subscribers.
        /// </summary>
        private IObservable<RefreshLocationListMessage> CreateLocationListRefresher()
        {
            return Observable.Create<RefreshLocationListMessage>(observer =>
            {
                // Without a user an Error message with a not-authorized exception is sent, and the
                // timer below still starts.
                if (GetUser() == null)
                {
                    _logger.Error(StringTable.Get(1782));
                    observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, new VpnSDKNotAuthorizedException(StringTable.Get(1910))));
                }

                // StartWith(0) triggers an immediate refresh before the 20-minute interval, so a
                // subscription at minute 0 refreshes at minutes 0, 20, 40 and so on; disposing the
                // returned subscription stops the timer.
                return Observable.StartWith(Observable.Interval(TimeSpan.FromMinutes(20)), 0L).Subscribe(async pips =>
                {
                    try
                    {
                        observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Refreshing));

                        await _apiManager.RefreshLocationsAsync();

                        observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Refreshed));
                    }
                    catch (VpnSDKOAuthException ax)
                    {
                        _logger.Error(ax, StringTable.Get(2726));
                        observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, ax));
                    }
                    catch (Exception x)
                    {
                        _logger.Error(x, StringTable.Get(2726));
                        observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, new VpnSDKFetchLocationsException((StringTable.Get(2840)), x)));
                    }
                });
            });
        }

        /// <summary>
        /// Extends an existing NLog configuration when there is one, otherwise builds a new one;
        /// the debugger target logs from Debug, the file target from Info.
        /// </summary>
        private void ConfigureLogging(string logFilePath)
        {
            var loggingConfiguration = LogManager.Configuration ?? new LoggingConfiguration();

            var debuggerTarget = new DebuggerTarget { Layout = StringTable.Get(748) };

            if (logFilePath != null)
            {
                // The log file is archived daily with at most two archives kept, and its header
                // includes the executing assembly's title.
                var fileTarget = new FileTarget
                {
                    FileName = logFilePath,
                    LineEnding = LineEndingMode.CRLF,
                    ArchiveEvery = FileArchivePeriod.Day,
                    Header = StringTable.Get(1170) + ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title + StringTable.Get(1210),
                    MaxArchiveFiles = 2,
                    Layout =
                        StringTable.Get(1250)
                };

                // Rules for mapping loggers to targets            
                loggingConfiguration.AddTarget(StringTable.Get(1654), fileTarget);

                loggingConfiguration.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, StringTable.Get(1680));
            }

            // Rules for mapping loggers to targets            
            loggingConfiguration.AddTarget(StringTable.Get(1702), debuggerTarget);

            loggingConfiguration.AddRule(LogLevel.Debug, LogLevel.Fatal, debuggerTarget, StringTable.Get(1680));

            // Assigning the configuration makes NLog reconfigure existing loggers, including the
            // one obtained before this call.
            LogManager.Configuration = loggingConfiguration;
        }
    }
}
