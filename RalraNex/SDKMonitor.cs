/*
 * A WPF view-model that builds a VPN SDK client from app settings, logs in, fills a sorted
 * location list and runs connect, disconnect and reconnect for the windows bound to it. The
 * constructor subscribes to IP updates and starts the login. On an Authenticated status,
 * LoadLocations binds the SDK's region list into Destinations and may restore a saved location,
 * which connects through setLocation and ConnectToVPN. Connection status changes reach the UI in
 * two ways: bindable properties that raise PropertyChanged, and direct calls on the main window
 * and the optional popup windows. An error while connected switches to reconnect mode, and a
 * one-second DispatcherTimer then retries the connection on each tick until it succeeds. The
 * windows must be registered through the set methods before any connection work starts, because
 * the main window is used without null checks.
 */
using System;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using VpnSDK.Public;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Interfaces;
using System.Reactive.Disposables;
using System.Reactive;
using System.IO;
using DynamicData;
using DynamicData.Binding;
using System.Linq;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Newtonsoft.Json;
using System.Configuration;


    namespace RalraNex
    {
        /// <summary>
        /// Implements INotifyPropertyChanged so that WPF bindings refresh. Each setter below passes
        /// its own property name, so renaming a property without changing its string breaks that
        /// binding quietly.
        /// </summary>
        public class SDKMonitor : INotifyPropertyChanged
        {

            public ISDK sdkManager { get; set; }

            public SDKMonitor SDKM { get;private set; }

        /// <summary>
        /// Holds the subscription that keeps Destinations filled from the SDK region list. It stays
        /// alive as long as this field or the pipeline keeps it; disposing it stops further list
        /// updates.
        /// </summary>
        IDisposable _serverListLoader;

        /// <summary>
        /// A materialized copy of the SDK region list, built in LoadLocations through a second,
        /// separate Connect call. It is used only to watch the item count.
        /// </summary>
        public IObservableList<ILocation> observableList;

        public event PropertyChangedEventHandler PropertyChanged;
        #region Properties
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                // The handler is copied to a local before the null check, so a subscriber removed
                // between the check and the call cannot cause a null invocation.
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Stores the value and raises PropertyChanged only when Object.Equals reports a
            /// change, and returns whether it stored anything. Only StartTime and EndTime use it;
            /// the other setters raise PropertyChanged on every assignment, even when the value is
            /// the same.
            /// </summary>
            protected virtual Boolean SetProperty<T>(ref T storage, T value,
                [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                if (Object.Equals(storage, value)) { return false; }


                storage = value;
                OnPropertyChanged(propertyName);
                // Makes WPF re-evaluate CanExecute on the commands, so command-bound buttons pick
                // up the new timing state without waiting for the next input event.
                CommandManager.InvalidateRequerySuggested();
                return true;
            }



            /// <summary>
            /// The location currently chosen. LoadLocations and setLocation set it, and UpdateTime
            /// passes it back to ConnectToVPN on each reconnect tick.
            /// </summary>
            public ILocation locationName
            {
                get => _locationName;
                private set
                {
                    _locationName = value;
                    OnPropertyChanged("locationName");
                }
            }
            public string country
            {
                get { return _country; }
                private set
                {
                    _country = value;
                    OnPropertyChanged("country");
                }
            }
            public string city
            {
                get { return _city; }
                private set
                {
                    _city = value;
                    OnPropertyChanged("city");
                }
            }
            /// <summary>
            /// The button text also serves as the connection state. "Disconnect" means connected,
            /// and both ConnectToVPN and its error handler compare against that exact string, so
            /// changing the label text changes the behavior.
            /// </summary>
            public string StatusButton
            {
                get { return _ConnectionStatus; }
                private set
                {
                    _ConnectionStatus = value;
                    OnPropertyChanged("StatusButton");
                }
            }
           public string ProtocolsConnectStatus
            {
                get { return _ProtocolsConnectStatus; }
                private set
                {
                    _ProtocolsConnectStatus = value;
                    OnPropertyChanged("ProtocolsConnectStatus");
                }
            }
            /// <summary>
            /// "Connecting VPN" during a first attempt. It is cleared to empty when an attempt
            /// starts in reconnect mode.
            /// </summary>
            public string blinkingConnection
            {
                get { return _blinkingConnection; }
                private set
                {
                    _blinkingConnection = value;
                    OnPropertyChanged("blinkingConnection");
                }
            }
            /// <summary>
            /// Cleared when LoadLocations starts, and set true by timinglocations once six seconds
            /// have passed since startTime.
            /// </summary>
            public Boolean ButtonEnable
            {
                get { return _ButtonEnable; }
                private set
                {
                    _ButtonEnable = value;
                    OnPropertyChanged("ButtonEnable");
                }
            }
            public Visibility ProtocolPanelVisible
            {
                get { return _ProtocolPanelVisible; }
                private set
                {
                    _ProtocolPanelVisible = value;
                    OnPropertyChanged("ProtocolPanelVisible");
                }
            }
            public Visibility btnLocationsVisible
            {
                get { return _btnLocationsVisible; }
                private set
                {
                    _btnLocationsVisible = value;
                    OnPropertyChanged("btnLocationsVisible");
                }
            }
            public Visibility connectedStatus
            {
                get { return _connectedStatus; }
                private set
                {
                    _connectedStatus = value;
                    OnPropertyChanged("connectedStatus");
                }
            }
            public Visibility reconnectingStatus
            {
                get { return _reconnectingStatus; }
                private set
                {
                    _reconnectingStatus = value;
                    OnPropertyChanged("reconnectingStatus");
                }
            }
            /// <summary>
            /// The public name differs from its backing field (_txtLoadingLocations). The binding
            /// must use txtLocationsLoading, the name raised in PropertyChanged.
            /// </summary>
            public Visibility txtLocationsLoading
            {
                get { return _txtLoadingLocations; }
                private set
                {
                    _txtLoadingLocations = value;
                    OnPropertyChanged("txtLocationsLoading");
                }
            }
            public Visibility Spinner
            {
                get { return _Spinner; }
                private set
                {
                    _Spinner = value;
                    OnPropertyChanged("Spinner");
                }
            }
            public Visibility SpinnerProtocols
            {
                get { return _SpinnerProtocols; }
                private set
                {
                    _SpinnerProtocols = value;
                    OnPropertyChanged("SpinnerProtocols");
                }
            }
            public Visibility ConnectionInfoPanel
            {
                get { return _ConnectionInfoPanel; }
                private set
                {
                    _ConnectionInfoPanel = value;
                    OnPropertyChanged("ConnectionInfoPanel");
                }
            }
            public string IPAddress
            {
                get { return _IPAddress; }
                private set
                {
                    _IPAddress = value;
                    OnPropertyChanged("IPAddress");
                }
            }
            public DateTime StartTime
            {
                get
                {
                    return _startTime;
                }
                set
                {
                    SetProperty(ref _startTime, value);
                }
            }
            /// <summary>
            /// TimeElapsed is derived from this value, so its change is raised here as well. Only a
            /// change to EndTime notifies the elapsed display, not a change to StartTime alone.
            /// </summary>
            public DateTime EndTime
            {
                get
                {
                    return this._endTime;
                }
                set
                {
                    SetProperty(ref this._endTime, value);
                    OnPropertyChanged("TimeElapsed");
                }
            }

            /// <summary>
            /// Computed on each read. With StartTime 10:00:00 and EndTime 10:01:05, it returns
            /// 00:01:05. UpdateTime moves EndTime forward once per tick, so the displayed value
            /// grows by one second per tick.
            /// </summary>
            public TimeSpan TimeElapsed
            {
                get { return this.EndTime.Subtract(this.StartTime); }
            }


            /// <summary>
            /// Display text only. It is set together with connectionType in the constructor and in
            /// SetProtocol, so the two stay in step only if both are set together.
            /// </summary>
            public string SelectedProtocol
            {
                get { return _SelectedProtocol; }
                private set
                {
                    _SelectedProtocol = value;
                    OnPropertyChanged("SelectedProtocol");
                }
            }

            /// <summary>
            /// The Create option makes GetFolderPath create the LocalApplicationData folder if it
            /// is missing. The log goes to RalraNex\Logs\SDK.log beneath it.
            /// </summary>
            readonly String logFilesPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create),
                "RalraNex",
                "Logs",
                "SDK.log");




            /// <summary>
            /// Keeps the timinglocations loop running. It becomes false once six seconds have
            /// elapsed, and nothing shown sets it back, so later calls to timinglocations return at
            /// once.
            /// </summary>
            Boolean timerFlag = true;

            private int secondsnonetwork;

            public ILocation _locationName;
            public string _country;
            public string _city;
            public string _ConnectionStatus;
            public string _blinkingConnection;
            public Boolean _ButtonEnable;

            /// <summary>
            /// Chooses the configuration built in ConnectToVPN: OpenVpn uses the OpenVPN builder,
            /// and any other value (IKEv2 by default) uses the RAS builder.
            /// </summary>
            public NetworkConnectionType connectionType;
            /// <summary>
            /// Both of these OpenVPN options are read only when connectionType is OpenVpn. An IKEv2
            /// connection ignores them.
            /// </summary>
            public Boolean _openVpnScramble;
            public NetworkProtocolType _selectedOpenVpnProtocol;


            public Visibility _Spinner;
            public Visibility _SpinnerProtocols;
            public Visibility _btnLocationsVisible;
            public Visibility _txtLoadingLocations;


        /// <summary>
        /// A DateTimeOffset, separate from the DateTime StartTime used for the connected timer. It
        /// is set on authentication and on each change in the location count, and timinglocations
        /// measures its six-second wait from it.
        /// </summary>
        private DateTimeOffset startTime;

    
        /// <summary>
        /// Set through setMainVPN. ConnectToVPN, DisconnectVPN and UpdateTime call it without a
        /// null check, so it must be set before any of them runs.
        /// </summary>
        VPNWindow mainvpnwindow;
        /// <summary>
        /// The popup windows below are optional. Each use checks for null and usually for
        /// visibility first.
        /// </summary>
        Locations locationswindow;
        ProtocolSettings protocolsettingswindow;
        public string _ProtocolsConnectStatus;
        InstallMessage installmessagewindow;
        public NoNetwork nonetworkwindow;

        public Visibility _ConnectionInfoPanel;
        public string _IPAddress;

        DateTime _startTime;
        DateTime _endTime;
        /// <summary>
        /// True after an error arrives while connected, and cleared only on a Connected status.
        /// While true, errors do not show the failure UI, and each timer tick starts another
        /// connection attempt.
        /// </summary>
        private bool isReconnecting;

        /// <summary>
        /// Created once. StartTiming attaches the Tick handler and StopTimer detaches it, and the
        /// IsEnabled guards keep exactly one handler attached while the timer runs.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();

        public Visibility _connectedStatus;
        public Visibility _reconnectingStatus;

        public string _SelectedProtocol;

        /// <summary>
        /// Counts connection errors since the last Connected status. UpdateTime compares it with
        /// NoNetworkTimeOut to switch from the reconnecting screen to the no-network screen.
        /// </summary>
        public int ReconnectCounter;

        public Visibility _ProtocolPanelVisible;

        /// <summary>
        /// Read from the NoNetworkTimeOut app setting. If the key is missing, Int32.Parse gets null
        /// and throws; if the value is not an integer, it throws a FormatException. In both cases
        /// the value falls back to 15.
        /// </summary>
        int NoNetworkTimeOut;

        /// <summary>
        /// Set on the first connection error and never cleared, so only the first ConnectToVPN
        /// failure of this instance is passed to BugsnagNotification.
        /// </summary>
        private bool BugsnagNotified;

        public Image flagImage = new Image();

        /// <summary>
        /// These balloon objects are created once and reused on each call to setNotifyIcon.
        /// </summary>
        private NotifyBalloonWarning warning = new NotifyBalloonWarning();

        private NotifyBalloonError errorballoon = new NotifyBalloonError();

        private NotifyBalloonNoNetwork nonetworkballoon = new NotifyBalloonNoNetwork();

        private NotifyBalloonConnected connected = new NotifyBalloonConnected();
        #endregion Properties

        /// <summary>
        /// Connected location Ids are passed to SaveConnectedTo: the Id on connect and an empty
        /// string on disconnect. LoadLocations reads the ConnectedTo app setting to restore a
        /// location.
        /// </summary>
        APICommon apicommon = new APICommon();

          public SDKMonitor()
        {
            // The starting state is disconnected. The location button stays hidden and the loading
            // text visible until timinglocations flips them.
            StatusButton = "Connect VPN";
            ProtocolsConnectStatus = "Connect VPN";
            connectedStatus = Visibility.Collapsed;
            reconnectingStatus = Visibility.Collapsed;
            Spinner = Visibility.Collapsed;
            SpinnerProtocols = Visibility.Collapsed;
            // These four lines write backing fields directly, so no PropertyChanged is raised.
            // Bindings attached after construction still read the current values.
            _btnLocationsVisible = Visibility.Collapsed;
            _txtLoadingLocations = Visibility.Visible;
            _ConnectionInfoPanel = Visibility.Collapsed;
            ProtocolPanelVisible = Visibility.Visible;
            IPAddress = "--.--.--.--";

            try
            {
                // The try covers both a missing key and a value that is not a number; see the
                // fallback below.
                NoNetworkTimeOut = Int32.Parse(ConfigurationManager.AppSettings["NoNetworkTimeOut"]);
            } catch (Exception)
            {
                NoNetworkTimeOut = 15;
            }

            // Every AppSettings key read here must exist. A missing key returns null, ToString
            // then throws, and the object cannot be constructed. The OpenVPN and TAP file names
            // and directories are handed to the SDK exactly as written.
            sdkManager = new SDKBuilder()
                .SetApiKey(ConfigurationManager.AppSettings["apiKeyWLVPN"].ToString())
                .SetApplicationName(ConfigurationManager.AppSettings["appName"].ToString())
                .SetAuthenticationToken(ConfigurationManager.AppSettings["AuthTokenWLPN"].ToString())
                .SetLogFilesPath(logFilesPath)
                .SetOpenVpnConfiguration(new OpenVpnConfiguration()
                {
                    OpenVpnCertificateFileName = "ca.crt",
                    OpenVpnDirectory = "OpenVPN",
                    OpenVpnExecutableFileName = "openvpn.exe",
                    OpenVpnConfigDirectory = "OpenVPN",
                    OpenVpnConfigFileName = "config.ovpn",
                    OpenVpnLogFileName = "openvpn.log",
                    TapDeviceDescription = "TAP-Windows Adapter V9",
                    TapDeviceName = "tap0901"
                })
                .SetRasConfiguration(new RasConfiguration()
                {
                    RasDeviceDescription = ConfigurationManager.AppSettings["RASDeviceDescription"].ToString()
                })
                .Create();
            // IKEv2 is the default. It matches what SetProtocol(1, ...) sets.
            connectionType = NetworkConnectionType.Ikev2;
            SelectedProtocol = "IKEv2";
            // Subscribes to IP updates before login. WLVPNLogin calls IPChange again after
            // authentication, adding another subscription that sets the same property.
            IPChange();
            WLVPNLogin();
        }


        /// <summary>
        /// Logs in with the vpn_username and vpn_password app settings. The first handler reacts to
        /// statuses, and the second shows a modal error dialog when the login observable fails.
        /// </summary>
        public void WLVPNLogin()
            {
                if (sdkManager != null)
                {

                    //AuthenticateAndObserveStatus
                    sdkManager.Login(
                       ConfigurationManager.AppSettings["vpn_username"].ToString(),
                        ConfigurationManager.AppSettings["vpn_password"].ToString())

                  .Subscribe(
                    async status =>
                    {
                        Console.WriteLine($"Authentication status: {status}");
                        // Only Authenticated leads to further work. Every other status is just
                        // written to the console.
                        if (status.Equals(AuthenticationStatus.Authenticated))
                        {
                            Console.WriteLine("Authenticated successfully!");
                            // Starts the six-second window that timinglocations, called from
                            // LoadLocations below, waits out before enabling the location button.
                            startTime = DateTimeOffset.Now;
                            LoadLocations();
                            IPChange();
                        }
                    },
                    exception =>
                    {
                        BugsnagNotification.SendNotification("[WLVPNLogin] - " + exception.Message);
                        Console.WriteLine(($"Unable to authenticate. Reason: {exception.Message}"));
                        Wlvpn_Error w = new Wlvpn_Error(mainvpnwindow);
                        if (exception.Message.Contains("Unable to log"))
                        {
                            // Keeps the message from "The API" to its end. For example, "Unable to
                            // log in. The API returned 401" becomes "The API returned 401". This
                            // relies on the message also containing "The API", because IndexOf
                            // returns -1 otherwise and Substring rejects a negative start.
                            w.ErrorContent.Text = exception.Message.Substring(exception.Message.IndexOf("The API"), exception.Message.Length - exception.Message.IndexOf("The API"));
                        } else
                        {
                            w.ErrorContent.Text = exception.Message;
                        }
                        // ShowDialog is modal and does not return until the user closes the
                        // dialog.
                        w.ShowDialog();

                    });
                }
                else
                {
                    Console.WriteLine("SDKManager object is NULL");
                }
        }

        
    /// <summary>
    /// Builds a DynamicData pipeline over the SDK regions, then blocks in timinglocations, then
    /// watches the location count. Because of that wait, the method returns only after the
    /// six-second window has passed.
    /// </summary>
    public void LoadLocations()
    {
            this.ButtonEnable = false;
            // Captured by the subscription lambda, so the saved location is restored once per
            // LoadLocations call, not on every later list change.
            bool locationRestored = false;
            // Keeps only regions and best-available entries, sorts them, moves the changes to the
            // dispatcher thread and applies them to Destinations, so the bound collection is only
            // modified on the UI thread.
            _serverListLoader = sdkManager.RegionsList.Connect()
            .Filter(x => x is IRegion || x is IBestAvailable)
            .Sort(LocationsComparer.Ascending(r =>
            {
                // Regions sort by country name, and any other entry sorts by its country code.
                // Both keys are ascending in a single list.
                if (r is IRegion region)
                    return region.Country;
                return r.CountryCode;
            }), SortOptions.None, null, null, 50)
            .ObserveOnDispatcher()
            .Bind(Destinations, 25)
            .Subscribe(_ =>
            {
                // Once, on the dispatcher, when the first list arrives: the item whose Id matches
                // the saved ConnectedTo value is selected by setLocation, which starts a
                // connection. With no saved value, "bestavailable" is selected but not connected.
                // The ConnectedTo key must exist in AppSettings, or ToString throws.
                if (locationRestored || Destinations.Count == 0)
                    return;
                locationRestored = true;
                foreach (ILocation r in Destinations)
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ConnectedTo"].ToString()) && ConfigurationManager.AppSettings["ConnectedTo"].ToString().Equals(r.Id))
                    {
                        locationName = r;
                        setLocation(r);
                    }
                    if (r.Id.Equals("bestavailable") && string.IsNullOrEmpty(ConfigurationManager.AppSettings["ConnectedTo"].ToString()))
                    {
                        locationName = r;
                        country = "Best Available";
                    }
                }
            });

        sdkManager.WhenLocationListChanged
          .Subscribe();

            // A second, independent subscription to the region list. It is kept only so that
            // CountChanged can be observed.
            observableList = sdkManager.RegionsList.Connect().AsObservableList();
            // Runs synchronously on the calling thread. If startTime was set just before this
            // call, the call spins for about six seconds before the count subscription below is
            // created.
            timinglocations();
            observableList
                .CountChanged
                .Subscribe(regionsAvailable =>
                {
                    // Moves startTime forward on each change in the count. timinglocations has
                    // already cleared timerFlag by this point, so its loop no longer reads this
                    // value.
                    startTime = DateTimeOffset.Now;
                    Console.WriteLine("ObservableList_Count: " + observableList.Count);
                });
            
    }

        /// <summary>
        /// The UI binds to this collection. It is filled only by the LoadLocations pipeline, on the
        /// dispatcher.
        /// </summary>
        public IObservableCollection<ILocation> Destinations { get; } = new ObservableCollectionExtended<ILocation>();

    /// <summary>
    /// A protocol of 1 selects IKEv2 and ignores type. Any other number selects OpenVPN and then
    /// reads type, which must be non-null. For example, SetProtocol(2, "tcp") gives OpenVPN over
    /// TCP.
    /// </summary>
    public void SetProtocol(int protocol, string type)
        {
            if (protocol.Equals(1))
            {
            //IKEv2
            connectionType = NetworkConnectionType.Ikev2;
            SelectedProtocol = "IKEv2";
            }
            else
            {
                connectionType = NetworkConnectionType.OpenVpn;
                SelectedProtocol = "OpenVPN";

                // The match is exact and case-sensitive. A type other than "udp" or "tcp" keeps
                // the previously chosen OpenVPN transport.
                if (type.Equals("udp"))
                {
                    _selectedOpenVpnProtocol = NetworkProtocolType.Udp;
                }
                else if (type.Equals("tcp"))
                {
                    _selectedOpenVpnProtocol = NetworkProtocolType.Tcp;
                }
            }
        }

    /// <summary>
    /// Takes effect on the next ConnectToVPN call, and only when OpenVPN is selected.
    /// </summary>
    public void SetScramble(Boolean flag)
    {
        _openVpnScramble = flag;
    }

    
    /// <summary>
    /// Sets the displayed country and city, then connects at once. Any location whose Id is not
    /// "bestavailable" must be an IRegion, or the cast throws.
    /// </summary>
    public void setLocation(ILocation loc)
            {
            locationName = loc;
            if (loc.Id == "bestavailable")
            {
                country = "Best Available";
                city = "";
            } else
            {
                // A best-available location gets an empty city so that no old city stays shown.
                country = ((IRegion)loc).Country;
                 city = ((IRegion)loc).City;
            }
            // Connects to the stored locationName, which was just set to loc.
            ConnectToVPN(locationName);
        }

        public void setFlagImage(Image flag)
        {
            flagImage = flag;
        }

        /// <summary>
        /// Requires setMainVPN to have been called, since mainvpnwindow is used unconditionally.
        /// </summary>
        public void ConnectToVPN(ILocation location)
            {
                // Builds a connection configuration from connectionType and the OpenVPN options,
                // then subscribes to the SDK's status stream for this location and updates the
                // properties and windows as statuses arrive.
                mainvpnwindow.NetworkInfoShow(Visibility.Collapsed);
            // When already connected, a disconnect is requested first. DisconnectVPN only
            // subscribes, so the new Connect below is issued without waiting here for the
            // Disconnected status.
            if (this.StatusButton == "Disconnect")
            {
                DisconnectVPN(sdkManager);
            }

            // In reconnect mode, the "Connecting VPN" text is cleared and the button colour is set
            // to not connected before the retry starts.
            if (isReconnecting)
            {
                blinkingConnection = "";
                mainvpnwindow.btnConnectColor(false);
            }

                Console.WriteLine("Starting VPN connection.");

                IConnectionConfiguration cc = null;

            Console.WriteLine("CONNECTION INFORMATION: -----> Protocol: " + connectionType.ToString());
            
                if (this.connectionType == NetworkConnectionType.OpenVpn)
                {
                Console.WriteLine("CONNECTION INFORMATION: -----> ProtocolType: " + _selectedOpenVpnProtocol.ToString() + "  Scramble: " + _openVpnScramble.ToString());
                var openVpnBuilder = new OpenVpnConnectionConfigurationBuilder()
                        .SetScramble(_openVpnScramble)
                        .SetNetworkProtocol(_selectedOpenVpnProtocol);
                // default(OpenVpnCipherType) is the enum's zero value, passed to the builder
                // explicitly.
                openVpnBuilder.SetCipher(default(OpenVpnCipherType));
                cc = openVpnBuilder.Build();
                }
                else
                {
                    // Every connection type other than OpenVpn goes through the RAS builder, with
                    // connectionType passed on unchanged.
                    cc = new RasConnectionConfigurationBuilder()
                             .SetConnectionType(connectionType)
                             .Build();
                }
            try
            {
                // Only the Connecting and Connected statuses are handled. Any other status value
                // falls through the switch without changing anything.
                sdkManager.Connect(location, cc).Subscribe(
                    async vpnStatus =>
                    {
                        switch (vpnStatus)
                        {
                            case ConnectionStatus.Connecting:
                                this.Spinner = Visibility.Visible;
                                mainvpnwindow.SpinnerAnimation(true);
                                this.StatusButton = "";
                                mainvpnwindow.NetworkInfoShow(Visibility.Collapsed);
                                mainvpnwindow.EnableProtocolMenu(false);
                                mainvpnwindow.EnableDisableProtocolsButton(false);
                                mainvpnwindow.ErrorVPN.Visibility = Visibility.Collapsed;

                                // The locations window is changed only when it is open and the
                                // connection was not started from its own button.
                                if (locationswindow != null && locationswindow.IsVisible && !locationswindow.connectfrombutton)
                                {
                                    locationswindow.ConnectAnimation(false);
                                    locationswindow.LocationsList.IsEnabled = false;
                                    locationswindow.scrollview.IsEnabled = false;
                                }

                                // The protocol settings window gets the spinner only while the
                                // main window is hidden, which means that window is the one on
                                // screen.
                                if (protocolsettingswindow != null && !mainvpnwindow.IsVisible)
                                {
                                    protocolsettingswindow.SpinnerAnimation(true);
                                    this.ProtocolsConnectStatus = "";
                                    this.SpinnerProtocols = Visibility.Visible;
                                }

                                // In reconnect mode, the reconnecting indicator replaces the
                                // connected one. A first attempt shows the connecting text
                                // instead.
                                if (isReconnecting)
                                {
                                    blinkingConnection = "";
                                    this.reconnectingStatus = Visibility.Visible;
                                    this.connectedStatus = Visibility.Collapsed;
                                } else
                                {
                                    this.blinkingConnection = "Connecting VPN";
                                }

                                break;
                            // Switches every view to the connected state, leaves reconnect mode,
                            // saves the location and restarts the elapsed-time timer.
                            case ConnectionStatus.Connected:
                                this.StatusButton = "Disconnect";
                                this.Spinner = Visibility.Collapsed;
                                mainvpnwindow.SpinnerAnimation(false);
                                this.ConnectionInfoPanel = Visibility.Visible;
                                this.connectedStatus = Visibility.Visible;
                                this.reconnectingStatus = Visibility.Collapsed;
                                this.ProtocolPanelVisible = Visibility.Collapsed;
                                // Resetting ReconnectCounter means that a later outage again gets
                                // the full NoNetworkTimeOut count before the no-network screen
                                // appears.
                                ReconnectCounter = 0;
                                secondsnonetwork = 0;
                                mainvpnwindow.SetConnectedStatusScreen("connected");
                                mainvpnwindow.AnimationConnect(true);
                                mainvpnwindow.btnConnectColor(true);
                                mainvpnwindow.EnableProtocolMenu(false);
                                mainvpnwindow.EnableDisableProtocolsButton(true);
                            mainvpnwindow.setNotifyIcon("connected", connected);

                            isReconnecting = false;


                                if (locationswindow != null && locationswindow.IsVisible)
                                {
                                    locationswindow.LocationsList.IsEnabled = true;
                                    locationswindow.scrollview.IsEnabled = true;
                                    if (location.Id.Equals("bestavailable") && locationswindow.connectfrombutton)
                                    {
                                        locationswindow.btnSelectedConnected();
                                    }
                                    else
                                    {
                                        locationswindow.ConnectAnimation(true);
                                    }
                                }

                                if (protocolsettingswindow != null && !mainvpnwindow.IsVisible)
                                {
                                    protocolsettingswindow.SpinnerAnimation(false);
                                    protocolsettingswindow.goBackMainPanel();
                                    this.SpinnerProtocols = Visibility.Collapsed;
                                    this.ProtocolsConnectStatus = "Connect VPN";
                                }

                                // Tells the no-network window that the connection is back, then
                                // drops the reference so that a later outage can show a no-network
                                // window again.
                                if (nonetworkwindow != null && !mainvpnwindow.IsVisible)
                                {
                                    nonetworkwindow.Connected();
                                    nonetworkwindow = null;
                                    ReconnectCounter = 0;
                                }

                                // The Id is saved so that the location can be offered again on a
                                // later LoadLocations through the ConnectedTo app setting.
                                this.apicommon.SaveConnectedTo(location.Id);
                                // StopTimer runs first because StartTiming does nothing while the
                                // timer is enabled. For example, after a reconnect at minute 5 the
                                // timer is restarted with StartTime equal to EndTime, so
                                // TimeElapsed shows zero.
                                StopTimer();
                                StartTiming();
                                break;
                        }
                    },
                    exception =>
                    {
                        // Reports only the first error of this instance, then applies the state
                        // changes below.
                        if (!BugsnagNotified)
                        {
                            BugsnagNotification.SendNotification("[ConnectToVPN] - " + exception.Message);
                            BugsnagNotified = true;
                        }

                        // An error while connected enters reconnect mode. Clearing StatusButton
                        // means later errors skip this block, and isReconnecting stays true until
                        // a Connected status arrives.
                        if (this.StatusButton.Equals("Disconnect"))
                        {
                            this.StatusButton = "";
                            this.connectedStatus = Visibility.Collapsed;
                            blinkingConnection = "";
                            this.reconnectingStatus = Visibility.Visible;
                            isReconnecting = true;
                            mainvpnwindow.setNotifyIcon("reconnecting", warning);
                        }

                        
                        // Outside reconnect mode this was a failed first attempt. The failure is
                        // shown, and both buttons change to "Reconnect".
                        if (!isReconnecting)
                        {

                            if (locationswindow != null && locationswindow.IsVisible)
                            {
                                if (location.Id.Equals("bestavailable") && locationswindow.connectfrombutton)
                                {
                                    locationswindow.btnSelectedError();
                                }
                                else
                                {
                                    locationswindow.ErrorConnected();
                                }
                            }

                            if (protocolsettingswindow != null && protocolsettingswindow.IsVisible)
                                {
                                    this.SpinnerProtocols = Visibility.Collapsed;
                                }

                                this.Spinner = Visibility.Collapsed;

                                mainvpnwindow.VPNError();

                            mainvpnwindow.setNotifyIcon("error", errorballoon);

                            mainvpnwindow.EnableDisableProtocolsButton(true);

                            this.StatusButton = "Reconnect";
                            this.ProtocolsConnectStatus = "Reconnect";
                            this.SpinnerProtocols = Visibility.Collapsed;

                        }

                        Console.WriteLine("The VPN connection encountered an error.");
                        Console.WriteLine($"Error: {exception.Message}");
                        // Each error adds one. With NoNetworkTimeOut at 15, the tick after the
                        // fifteenth error shows the no-network screen instead of the reconnecting
                        // one.
                        ReconnectCounter++;
                        Console.WriteLine("**************************************************** SECONDS WITHOUT NETWORK : " + ReconnectCounter);

                    });
                }
                catch (Exception e)
                {
                    // Catches exceptions thrown synchronously by Connect or Subscribe, not the
                    // errors delivered through the observable. These also count toward
                    // ReconnectCounter.
                    if (!BugsnagNotified)
                    {
                        BugsnagNotification.SendNotification("[ConnectToVPN] - " + e.Message);
                        BugsnagNotified = true;
                    }
                    ReconnectCounter++;
                    Console.WriteLine("**************************************************** SECONDS WITHOUT NETWORK : " + ReconnectCounter);
                    // Messages containing .NET's standard ArgumentNullException text are only
                    // counted. Any other message is shown in a modal MessageBox.
                    if (!e.Message.Contains("Value cannot be null"))
                {
                    MessageBox.Show(e.Message);
                }
            }
            }

            /// <summary>
            /// The parameter takes the place of the field of the same name inside this method. In
            /// the shown calls, the field itself is passed in.
            /// </summary>
            public void DisconnectVPN(ISDK sdkManager)
            {
                sdkManager.Disconnect().Subscribe(status =>
                {
                    Console.WriteLine($"Disconnect status: {status}");
                    // Only the Disconnected status resets the UI. Saving an empty ConnectedTo
                    // means no location is restored on the next LoadLocations.
                    if (status == ConnectionStatus.Disconnected)
                    {
                    this.StatusButton = "Connect VPN";
                    ProtocolsConnectStatus = "Connect VPN";
                    this.ConnectionInfoPanel = Visibility.Collapsed;
                    this.connectedStatus = Visibility.Collapsed;
                    this.ProtocolPanelVisible = Visibility.Visible;
                    mainvpnwindow.SetConnectedStatusScreen("disconnected");
                    mainvpnwindow.AnimationConnect(false);
                        mainvpnwindow.btnConnectColor(false);
                        mainvpnwindow.EnableProtocolMenu(true);
                    mainvpnwindow.setNotifyIcon("regular", null);

                        Console.WriteLine("Disconnected from the VPN.");
                        Console.WriteLine("Press enter to quit.");
                        StopTimer();
                        this.apicommon.SaveConnectedTo("");
                    }
                });
            }
        /// <summary>
        /// Only an Updated status updates the address. Every other status keeps the last shown
        /// value.
        /// </summary>
        public void IPChange()
        {
                // Each call adds one more subscription to the SDK's user-location stream, and no
                // subscription is removed.
                sdkManager.WhenUserLocationChanged
            .Subscribe(info =>
            {
                switch (info.Status)
                {
                    case PositionInfoStatus.NotAuthenticated:
                        break;
                    case PositionInfoStatus.Updated:
                        this.IPAddress = info.IPAddress.ToString();
                        break;
                }
            });
        }


        /// <summary>
        /// Busy-waits without sleeping on whatever thread calls it, until six seconds have passed
        /// since startTime, then shows the location button and enables it. If startTime is still
        /// its default (MinValue), the first check passes at once.
        /// </summary>
        public void timinglocations()
        {
            while (timerFlag)
            {
                // For example, with startTime set 2 s before the call, this condition first holds
                // after about 4 s of spinning.
                if (DateTimeOffset.Now.Subtract(startTime).TotalMilliseconds > 6000)
                {
                    btnLocationsVisible = Visibility.Visible;
                    txtLocationsLoading = Visibility.Collapsed;
                    this.ButtonEnable = true;
                    timerFlag = false;
                }
            }
        }


            /// <summary>
            /// Does nothing while the timer is running. Otherwise it sets StartTime and EndTime to
            /// the same moment, so TimeElapsed starts at zero, and then ticks once per second.
            /// </summary>
            public void StartTiming()
            {
                if (!_timer.IsEnabled)
                {
                    StartTime = DateTime.Now;
                    EndTime = DateTime.Now;
                    // The handler is attached on every start and removed in StopTimer, so repeated
                    // start and stop cycles do not stack handlers.
                    _timer.Tick += new EventHandler(Timer_Tick);
                    _timer.Interval = TimeSpan.FromSeconds(1);
                    _timer.Start();
                }
            }

            private void Timer_Tick(object sender, EventArgs e)
            {
                UpdateTime();
            }

            /// <summary>
            /// On each tick, moves EndTime forward. In reconnect mode it also starts another
            /// ConnectToVPN attempt, so a retry begins about once per second until a Connected
            /// status clears isReconnecting.
            /// </summary>
            private void UpdateTime()
            {
            // Both conditions are required. The reconnect indicator is made visible by the
            // Connecting handler, so ticks before the first retry reports Connecting do nothing
            // here.
            if (isReconnecting && this.reconnectingStatus == Visibility.Visible)
            {
                // Below the timeout, the reconnecting screen is shown and the elapsed time is
                // reset. At or above it, the no-network branch runs on each tick for as long as no
                // NoNetwork window is registered.
                if (ReconnectCounter < NoNetworkTimeOut)
                {
                    mainvpnwindow.SetConnectedStatusScreen("reconnecting");
                    mainvpnwindow.btnConnectColor(false);
                    this.Spinner = Visibility.Visible;
                    StartTime = DateTime.Now;
                    EndTime = DateTime.Now;
                } 
                else if (nonetworkwindow == null)
                {
                    BugsnagNotification.SendNotification("[No Network] - No network detected");
                    mainvpnwindow.ShowNoConnection();
                    mainvpnwindow.setNotifyIcon("nonetwork", nonetworkballoon);
                }
                // The retry runs in both branches, including after the no-network screen is shown.
                ConnectToVPN(locationName);
            }

                // Raises TimeElapsed through the EndTime setter. In reconnect mode this comes
                // right after the reset above, so the display stays near zero.
                this.EndTime = DateTime.Now;
            }

            public void StopTimer()
            {
                if (_timer.IsEnabled)
                {
                    _timer.Stop();
                    // Removes a delegate for the same target and method as the one added in
                    // StartTiming, so delegate equality detaches the handler that was attached.
                    _timer.Tick -= new EventHandler(Timer_Tick);
                }
            }

        //POP WINDOWS

        public void setMainVPN(VPNWindow main)
        {
            // This must be called before any connect, disconnect or timer tick, since those paths
            // use mainvpnwindow directly.
            mainvpnwindow = main;
        }

        public void setLocationsWindow(Locations locWindow)
        {
            locationswindow = locWindow;
        }

        public void setProtocolWindow(ProtocolSettings protocolsettings)
        {
            protocolsettingswindow = protocolsettings;
        }

        public void setInstallMessageWindow(InstallMessage installwindow)
        {
            installmessagewindow = installwindow;
        }

        public void setNoNetworkWindow(NoNetwork nonetwork)
        {
            // A non-null value marks the no-network window as shown, which stops UpdateTime from
            // showing it again. The Connected handler sets it back to null.
            nonetworkwindow = nonetwork;
        }

        /// <summary>
        /// Requires setInstallMessageWindow to have been called. The icon is set to 1 before the
        /// install starts, 2 on a true result and 3 on a false result.
        /// </summary>
        public void InstallTapDriver()
        {
            // The icon is set to 1 before the SDK call. The later icon change depends on the
            // result delivered to the subscription below.
            MixpanelNotification.SendNotification("TAPDriver Install");
            installmessagewindow.SetButtonIcon(1);
            sdkManager.InstallTapDriver()
                    .Finally(() => {})
                    .Subscribe(result =>
                {
                    if (result)
                    {
                        installmessagewindow.SetButtonIcon(2);
                    }
                    else
                    {
                        installmessagewindow.SetButtonIcon(3);
                        BugsnagNotification.SendNotification("[TAPDriverInstall] - Unable to install TAP Driver");
                    }
                });
        }

        public Boolean CheckTapDriverInstalled()
        {
            // Reads the SDK's current value on each call, so the result can change after
            // InstallTapDriver reports success.
            return sdkManager.TapDriverInstalled;
        }

        


    }
}
