/*
 * Runs the main VPN panel after sign-in. It starts and stops the tunnel through an SDKMonitor,
 * shows the state on its own tray icon and tray menu, and animates the layout between the
 * connected and disconnected looks. The host must call setSDKObject and setMainSplashWindow before
 * the window loads. Window_Loaded then registers this window with the monitor, reads the active
 * network interface and applies the protocol settings from the app config. Whether the tunnel is
 * up is read from the Connect button's Content ("Disconnect" means connected) and from the tray
 * item's Header, which btnConnectColor sets. Closing only hides the window to the tray unless
 * closeApp or signOut is set: sign-out returns to the splash window and quit shuts the application
 * down.
 */
namespace RalraNex
{
    using Hardcodet.Wpf.TaskbarNotification;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using VpnSDK.Whitelabel;
    using System.Windows.Media.Animation;
    using System.Windows.Input;
    using System.Diagnostics;
    using System.Configuration;

    /// <summary>
    /// Interaction logic for VPNWindow.xaml
    /// </summary>
    public partial class VPNWindow : Window
    {
        /// <summary>
        /// Set through setSDKObject, which must run before the window loads: Window_Loaded and
        /// every connect, disconnect and protocol handler use it without a null check.
        /// </summary>
        public SDKMonitor sdkObject { get; private set; }
        /// <summary>
        /// Set through setMainSplashWindow before the window loads; Window_Loaded and the sign-out
        /// branch of Window_Closing use it.
        /// </summary>
        MainWindow mainsplashwindow;
        private string networktype = "";
        private bool close = true;
        /// <summary>
        /// Used by the three protocol radio handlers to save the chosen protocol after it is
        /// applied to the SDK.
        /// </summary>
        private APICommon api = new APICommon();
        /// <summary>
        /// 1 after Wi-Fi was detected, 2 after Ethernet, left at 0 otherwise; NetworkInfoShow
        /// treats every value other than 1 as Ethernet.
        /// </summary>
        private int networkType;
        /// <summary>
        /// Set only by the two quit handlers just before Close, so Window_Closing lets the close
        /// through and calls Application.Current.Shutdown instead of hiding to the tray.
        /// </summary>
        private bool closeApp;
        /// <summary>
        /// Set by MenuItem_Signout before Close; Window_Closing then disposes this tray icon and
        /// shows the splash window again instead of hiding.
        /// </summary>
        public bool signOut;
        /// <summary>
        /// This window's own tray icon, separate from the splash window's icon that Window_Loaded
        /// collapses; it is disposed on sign-out.
        /// </summary>
        private TaskbarIcon taskbaricon = new TaskbarIcon();
        /// <summary>
        /// Its Header text, "Connect" or "Disconnect", is the state ConnectDisconnectOption_Click
        /// acts on, so it must stay in step with the Connect button.
        /// </summary>
        private MenuItem ConnectDisconnectOption = new MenuItem();
        private MenuItem QuitOption = new MenuItem();
        private ContextMenu contextmenu = new ContextMenu();
        /// <summary>
        /// da and rt are kept as fields so SpinnerAnimation(false) clears the animation on the same
        /// RotateTransform that SpinnerAnimation(true) started.
        /// </summary>
        private DoubleAnimation da = new DoubleAnimation();
        private RotateTransform rt = new RotateTransform();

        public VPNWindow()
        {
            InitializeComponent();

            // "regular" only swaps the icon and shows no balloon, so no balloon object is needed.
            setNotifyIcon("regular", null);
            // Called once here; a second call would add the three items again and subscribe each
            // click handler twice.
            ContextMenuSet();
        }

        /// <summary>
        /// Builds the tray menu in the order Connect/Disconnect item, separator, Quit, and hooks
        /// the tray mouse events to this window.
        /// </summary>
        public void ContextMenuSet()
        {            
            ConnectDisconnectOption.Header = "Connect";
            QuitOption.Header = "Quit";

            ConnectDisconnectOption.Click += ConnectDisconnectOption_Click;
            QuitOption.Click += QuitOption_Click;

            contextmenu.Items.Add(ConnectDisconnectOption);
            Separator separator = new Separator();
            contextmenu.Items.Add(separator);
            contextmenu.Items.Add(QuitOption);

            taskbaricon.ContextMenu = contextmenu;
            taskbaricon.TrayMouseDoubleClick += Taskbaricon_TrayMouseDoubleClick;
            // A left click on the tray icon undoes the Hide and ShowInTaskbar = false that
            // Window_Closing applies.
            taskbaricon.TrayLeftMouseDown += Taskbaricon_TrayLeftMouseDown;
        }

        private void Taskbaricon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            Show();
            ShowInTaskbar = true;
        }

        private void QuitOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MixpanelNotification.SendNotification("TrayMenu - Quit");
                // A live tunnel is torn down before the application closes; the Connect button's
                // Content is the connection flag here.
                if (Connect.Content.Equals("Disconnect"))
                {
                    sdkObject.DisconnectVPN(sdkObject.sdkManager);
                }
                // Must be set before Close so Window_Closing skips cancelling and reaches the
                // Shutdown branch.
                closeApp = true;
                this.Close();
            }
            catch(Exception ex)
            {
                // If DisconnectVPN throws, Close is never reached: the error is reported and shown
                // and the window stays open.
                BugsnagNotification.SendNotification("[ContextMenu Quit] - " + ex.Message);
                MessageBox.Show(ex.Message, "RalraNex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ConnectDisconnectOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any header other than these two strings does nothing; btnConnectColor is what
                // moves the header between them.
                if (ConnectDisconnectOption.Header.Equals("Connect"))
                {
                    MixpanelNotification.SendConnectNotification("TrayMenu - Connect");
                    // Connects to the location currently held by the monitor; the location is
                    // picked in the Locations window.
                    sdkObject.ConnectToVPN(sdkObject.locationName);
                }
                else if (ConnectDisconnectOption.Header.Equals("Disconnect"))
                {
                    MixpanelNotification.SendNotification("TrayMenu - Disconnect");
                    sdkObject.DisconnectVPN(sdkObject.sdkManager);
                }
            }
            catch (Exception ex)
            {
                BugsnagNotification.SendNotification("[ContextMenu Connect-Disconnect] - " + ex.Message);
                MessageBox.Show(ex.Message, "RalraNex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        

        private void Taskbaricon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Fills the network labels from the interface chosen by Utils.getNetworkInterface. Only
        /// Ethernet and Wi-Fi set the type text, icon and networkType; any other type shows just
        /// the description. A null interface leaves everything as it was, and exceptions are
        /// reported but not shown to the user.
        /// </summary>
        public void SetNetworkInfo()
        {
            try
            {
                System.Net.NetworkInformation.NetworkInterface selectedInterface = Utils.getNetworkInterface();
                if (selectedInterface != null)
                {
                    NetworkDescription.Text = selectedInterface.Description;
                    if (selectedInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    {
                        NetworkType.Text = "Ethernet";
                        networkethernet.Visibility = Visibility.Visible;
                        networkType = 2;
                    }
                    else if (selectedInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    {
                        NetworkType.Text = "Wi-Fi";
                        networkwifi.Visibility = Visibility.Visible;
                        networkType = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                BugsnagNotification.SendNotification("[SetNetworkInfo] - " + ex.Message);
            }
        }


        /// <summary>
        /// Gray button with a "Disconnect" tray item when connected, green with "Connect"
        /// otherwise, so the tray menu acts on the same state as the button.
        /// </summary>
        public void btnConnectColor(bool connected)
        {
            if (connected)
            {
                Connect.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#8C8C92");
                ConnectDisconnectOption.Header = "Disconnect";
            }
            else
            {
                Connect.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#05D480");
                ConnectDisconnectOption.Header = "Connect";
            }            
        }

        /// <summary>
        /// Order matters: setMainVPN goes first so the monitor can reach this window, and the whole
        /// DataContext becomes the monitor for bindings. ActivateRadioButtons then reflects the
        /// configured protocol in the UI, and SingleProtocolSDKSet applies the same config, plus
        /// the scramble flag, to the SDK.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {   
            sdkObject.setMainVPN(this);
            SetNetworkInfo();
            DataContext = this.sdkObject;
            ActivateRadioButtons();
            SingleProtocolSDKSet();
            SetProtocolView();            
            AnimationLoading();
            // Once this panel is up, the splash window is marked hidden and its tray icon
            // collapsed, so only this window's tray icon is visible.
            mainsplashwindow.ishidden = true;
            mainsplashwindow.taskbaricon.Visibility = Visibility.Collapsed;

        }

        public void setMainSplashWindow(MainWindow mw)
        {
            mainsplashwindow = mw;
        }

        /// <summary>
        /// Location gets its DataContext here, before Window_Loaded sets the window-wide one, so
        /// the location binding works as soon as the monitor is attached.
        /// </summary>
        public void setSDKObject(SDKMonitor sdk)
        {
            sdkObject = sdk;
            Location.DataContext = sdkObject;
        }

        /// <summary>
        /// Any Content other than "Disconnect" starts a connection to the monitor's current
        /// location.
        /// </summary>
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (Connect.Content.Equals("Disconnect"))
            {
                sdkObject.DisconnectVPN(sdkObject.sdkManager);
                MixpanelNotification.SendNotification("MainPanel - Disconnect");
            }
            else
            {
                MixpanelNotification.SendConnectNotification("MainPanel - Connect");
                sdkObject.ConnectToVPN(sdkObject.locationName);
            }
        }

        /// <summary>
        /// Configures one full turn per second, repeated forever, about the spinner's center.
        /// Passing false hands null to BeginAnimation, which removes the running animation so the
        /// angle falls back to its base value of 0.
        /// </summary>
        public void SpinnerAnimation(bool animate)
        {
            da.From = 0.0;
            da.To = 360.0;
            da.Duration = new Duration(TimeSpan.FromSeconds(1));
            da.RepeatBehavior = RepeatBehavior.Forever;
            spinner.RenderTransform = rt;

            spinner.RenderTransformOrigin = new Point(0.5, 0.5);
            
            if (animate)            
                rt.BeginAnimation(RotateTransform.AngleProperty, da);            
            else
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// Shows or hides the type text, the description and one icon; the icon follows
        /// networkType, so with networkType 0 the Ethernet icon is the one toggled.
        /// </summary>
        public void NetworkInfoShow(Visibility status)
        {
            NetworkType.Visibility = status;
            NetworkDescription.Visibility = status;
            if (networkType == 1)
                networkwifi.Visibility = status;
            else
                networkethernet.Visibility = status;
        }


        /// <summary>
        /// With neither flag set, the close is cancelled and the window only hides, leaving the app
        /// running in the tray. Sign-out lets the close go through, disposes this tray icon and
        /// brings back the splash window. Quit lets it through and shuts down the application; if
        /// both flags were set, both branches run.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!closeApp && !signOut)
            {
                try
                {
                    // Cancel is set before hiding so the window object survives and can be shown
                    // again from the tray.
                    e.Cancel = true;
                    Hide();
                    ShowInTaskbar = false;
                }
                catch(Exception ex)
                {
                    BugsnagNotification.SendNotification("[VPN MainWindow Tray Icon] - " + ex.Message);
                }
                
            }
            if (signOut)
            {
                MixpanelNotification.SendNotification("Main Panel - Settings - Sign Out");
                taskbaricon.CloseBalloon();
                taskbaricon.Dispose();
                mainsplashwindow.ishidden = false;
                mainsplashwindow.taskbaricon.Visibility = Visibility.Visible;
                mainsplashwindow.Show();
            }
            if (closeApp)
            {
                Application.Current.Shutdown();
            }
        }
        

        /// <summary>
        /// Hands the same monitor and this window to a new Locations window, then hides; Locations
        /// holds this window through setMainVPNWindow to come back to it.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Locations locations = new Locations(sdkObject);
            locations.setMainVPNWindow(this);
            locations.Show();
            Hide();
        }

        /// <summary>
        /// Runs on any visibility change of the gray panel but acts only once it is Collapsed,
        /// bringing back the network info that AnimationConnect hid.
        /// </summary>
        private void vpnGrayRectangle_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (vpnGrayRectangle.Visibility.Equals(Visibility.Collapsed))
                NetworkInfoShow(Visibility.Visible);
        }

        /// <summary>
        /// Pulses the loading text from its current opacity down to 0.25 and back, 0.7 s each way,
        /// forever.
        /// </summary>
        public void AnimationLoading()
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                Duration = TimeSpan.FromSeconds(0.7),
                To = 0.25,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuarticEase(),
            };
            loadingtext.BeginAnimation(OpacityProperty, animation);
        }


        /// <summary>
        /// Each animation gives only a To value, so it starts from whatever value is on screen, and
        /// switching direction mid-transition continues smoothly. Connected targets: gray panel
        /// margin 90, image height 275, Connect -64, ConnectionButton 0, City -165. Disconnected
        /// targets: 270, 350, 80, 75 and -20, over 0.3–0.5 s instead of 0.2–0.3 s.
        /// </summary>
        public void AnimationConnect(bool connected)
        {
            if (connected)
            {
                // The network info is hidden first so it is not shown on top of the gray panel as
                // it slides up.
                NetworkInfoShow(Visibility.Collapsed);

                ThicknessAnimation animationGray = new ThicknessAnimation
                {                    
                    Duration = TimeSpan.FromSeconds(0.3),
                    To = new Thickness(0, 90, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                vpnGrayRectangle.BeginAnimation(FrameworkElement.MarginProperty, animationGray);

                AnimationText(connected);               

                DoubleAnimation imageResizeConnected = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.2),
                    To = 275,
                    EasingFunction = new QuarticEase()
                };
                topImage.BeginAnimation(FrameworkElement.HeightProperty, imageResizeConnected);

                ThicknessAnimation animationconnect = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.2),
                    To = new Thickness(0, -64, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                Connect.BeginAnimation(FrameworkElement.MarginProperty, animationconnect);

                ThicknessAnimation animationconnectionButton = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.2),
                    To = new Thickness(0, 0, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                ConnectionButton.BeginAnimation(FrameworkElement.MarginProperty, animationconnectionButton);

                ThicknessAnimation animationCity = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.2),
                    To = new Thickness(0, -165, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                City.BeginAnimation(FrameworkElement.MarginProperty, animationCity);                                

            }
            else
            {
                // Shown right away when returning to the disconnected look, without waiting for
                // the gray panel's visibility handler.
                NetworkInfoShow(Visibility.Visible);

                ThicknessAnimation animationGray = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = new Thickness(0, 270, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                vpnGrayRectangle.BeginAnimation(FrameworkElement.MarginProperty, animationGray);

                AnimationText(connected);

                DoubleAnimation imageResizeConnected = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.3),
                    To = 350,
                    EasingFunction = new QuarticEase()
                };
                topImage.BeginAnimation(FrameworkElement.HeightProperty, imageResizeConnected);

                ThicknessAnimation animationConnection = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.3),
                    To = new Thickness(0, 80, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                Connect.BeginAnimation(FrameworkElement.MarginProperty, animationConnection);

                ThicknessAnimation animationconnectionButton = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.3),
                    To = new Thickness(0, 75, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                ConnectionButton.BeginAnimation(FrameworkElement.MarginProperty, animationconnectionButton);

                ThicknessAnimation animationCity = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.3),
                    To = new Thickness(0, -20, 0, 0),
                    EasingFunction = new QuarticEase()
                };
                City.BeginAnimation(FrameworkElement.MarginProperty, animationCity);             

            }
        }

        /// <summary>
        /// All six detail texts get the same treatment. On connect they fade from 0.1 back to their
        /// base opacity over 1.8 s, since no To is given. On disconnect they fade to 0.1 over 0.5 s
        /// and hold that value.
        /// </summary>
        public void AnimationText(bool connected)
        {
            // Floor opacity shared by both directions: the start of the fade-in and the end of the
            // fade-out.
            double opacityVal = 0.1;

            if (connected)
            {
                DoubleAnimation ipaddress = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnIPAddress.BeginAnimation(OpacityProperty, ipaddress);

                DoubleAnimation ipvalue = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnIPValue.BeginAnimation(OpacityProperty, ipvalue);

                DoubleAnimation timeElapse = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnTimeElapse.BeginAnimation(OpacityProperty, timeElapse);

                DoubleAnimation getTimeElapse = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnTimeValue.BeginAnimation(OpacityProperty, getTimeElapse);

                DoubleAnimation protocol = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnProtocol.BeginAnimation(OpacityProperty, protocol);

                DoubleAnimation protocolvalue = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(1.8),
                    From = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnProtocolValue.BeginAnimation(OpacityProperty, protocolvalue);                

            }
            else
            {
                DoubleAnimation ipaddress = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnIPAddress.BeginAnimation(OpacityProperty, ipaddress);

                DoubleAnimation ipvalue = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnIPValue.BeginAnimation(OpacityProperty, ipvalue);

                DoubleAnimation timeElapse = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnTimeElapse.BeginAnimation(OpacityProperty, timeElapse);

                DoubleAnimation getTimeElapse = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnTimeValue.BeginAnimation(OpacityProperty, getTimeElapse);


                DoubleAnimation protocol = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnProtocol.BeginAnimation(OpacityProperty, protocol);


                DoubleAnimation protocolvalue = new DoubleAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = opacityVal,
                    EasingFunction = new QuarticEase()
                };
                vpnProtocolValue.BeginAnimation(OpacityProperty, protocolvalue);                
            }
        }
        

        /// <summary>
        /// Swaps the header image, gear icon and spinner position for one of four state strings;
        /// any other string changes nothing.
        /// </summary>
        public void SetConnectedStatusScreen(string status)
        {
            switch (status)
            {
                case "connected":
                    topImage.Visibility = Visibility.Visible;
                    topImage.Source = new BitmapImage(new Uri("/Assets/connectedplain.png", UriKind.Relative));
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
                    // The protocol divider is shortened to 335 only when the protocol text
                    // contains "Open"; for other text it keeps its current length until
                    // "disconnected" resets it to 362.
                    if (this.vpnProtocolValue.Text.Contains("Open"))
                        vpnProtocolLine.X2 = 335;
                    break;
                case "disconnected":
                    // While the height animation from AnimationConnect holds, the visible height
                    // follows it. The disconnected animation also ends at 350. The image comes back
                    // after "reconnecting" collapsed it.
                    topImage.Visibility = Visibility.Visible;
                    topImage.Height = 350;
                    topImage.Source = new BitmapImage(new Uri("/Assets/vpn-background.png", UriKind.Relative));
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicon.png", UriKind.Relative));
                    spinner.Margin = new Thickness(0, 0, 0, -80);
                    vpnProtocolLine.X2 = 362;
                    break;
                // The header image is collapsed and the spinner moved up by 65 so the spinner and
                // the blinking text take its place.
                case "reconnecting":
                    topImage.Visibility = Visibility.Collapsed;
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
                    ReconnectingAnimation();
                    spinner.Margin = new Thickness(0, -65, 0, 0);
                    break;
                // Same layout as "disconnected" but with the error background and the dark gear,
                // and the protocol divider length is left unchanged.
                case "error":
                    topImage.Visibility = Visibility.Visible;
                    topImage.Height = 350;
                    topImage.Source = new BitmapImage(new Uri("/Assets/backgroundError.png", UriKind.Relative));
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
                    spinner.Margin = new Thickness(0, 0, 0, -80);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Blinks between 0.75 and 0.25 opacity, 1 s each way, until another animation replaces it;
        /// with the spinner collapsed the blink is stopped at once.
        /// </summary>
        public void ReconnectingAnimation()
        {            
            DoubleAnimation animation = new DoubleAnimation
            {
                Duration = TimeSpan.FromSeconds(1),
                From = 0.75,
                To = 0.25,
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuarticEase(),
            };
            reconnectingblink.BeginAnimation(OpacityProperty, animation);
            if (spinner.Visibility == Visibility.Collapsed)
                reconnectingblink.BeginAnimation(OpacityProperty, null);
        }

        /// <summary>
        /// The gear icon's context menu is given the gear as its placement target before Menu is
        /// opened.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            gearicon.ContextMenu.PlacementTarget = gearicon;
            Menu.IsOpen = true;
        }

        /// <summary>
        /// Expects each view menu item's Header to be a StackPanel holding an Image at index 0 and
        /// a TextBlock at index 1. Both checkmarks are cleared and the clicked item's image gets
        /// one. Text containing "Show selected" switches to the single-protocol panel and saves 0;
        /// any other text shows all protocols and saves 1.
        /// </summary>
        private void SetProtocolMenuOption(object sender, RoutedEventArgs e)
        {
            SelectedProtocolImage.Source = null;
            ShowAllProtocolImage.Source = null;
            UIElementCollection childrens = ((StackPanel)((MenuItem)sender).Header).Children;
            ((Image)childrens[0]).Source = new BitmapImage(new Uri("/Assets/checkmark.png", UriKind.Relative));
            Console.WriteLine(((TextBlock)childrens[1]).Text);
            if (((TextBlock)childrens[1]).Text.Contains("Show selected"))
            {
                MixpanelNotification.SendNotification("Settings single protocol view");
                AllProtocol.Visibility = Visibility.Collapsed;
                SimpleProtocol.Visibility = Visibility.Visible;
                SaveSelectedProtocolView(0);
            }
            else
            {
                MixpanelNotification.SendNotification("Settings multiple protocol view");
                SimpleProtocol.Visibility = Visibility.Collapsed;
                AllProtocol.Visibility = Visibility.Visible;
                SaveSelectedProtocolView(1);
            }

            
        }

        /// <summary>
        /// While the menu is open, the gear shows a highlighted version of its current variant
        /// (gearicon.png to gearicon_white.png, gearicondark.png to gearicon_darkselected.png), and
        /// the swap is reversed when it closes. The variant is found by a substring match on the
        /// image source URI, and any other source is left alone.
        /// </summary>
        private void SetGearIcon(object sender, RoutedEventArgs e)
        {
            if (Menu.IsOpen)
            {
                if (gearicon.Source.ToString().Contains("/Assets/gearicon.png"))
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicon_white.png", UriKind.Relative));
                else if (gearicon.Source.ToString().Contains("/Assets/gearicondark.png"))
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicon_darkselected.png", UriKind.Relative));
            }
            else
            {
                if (gearicon.Source.ToString().Contains("/Assets/gearicon_white.png"))
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicon.png", UriKind.Relative));
                else if (gearicon.Source.ToString().Contains("/Assets/gearicon_darkselected.png"))
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
            }
        }        


        /// <summary>
        /// 1 opens the "Tos" setting, 2 "PrivacyPolicy" and 3 "CustomerSupport", each passed to
        /// Process.Start; any other number does nothing.
        /// </summary>
        private void OpenBrowserLinks(int link)
        {
            if (link == 1)
                Process.Start(ConfigurationManager.AppSettings["Tos"].ToString());
            else if(link == 2)
                Process.Start(ConfigurationManager.AppSettings["PrivacyPolicy"].ToString());
            else if (link == 3)
                Process.Start(ConfigurationManager.AppSettings["CustomerSupport"].ToString());
        }       


        /// <summary>
        /// Writes the panel choice into the exe's config file. RefreshSection drops the cached
        /// appSettings so a later read, such as SetProtocolView's, sees the new value. Any failure,
        /// including a missing protocolPanel key, is reported and shown in a message box.
        /// </summary>
        private void SaveSelectedProtocolView(int option)
        {
            try
            {
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configFile.AppSettings.Settings["protocolPanel"].Value = option.ToString();
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (Exception ex)
            {
                BugsnagNotification.SendNotification("[Save Protocol Selected] - " + ex.Message);
                MessageBox.Show("Unable to save selected protocol view: " + ex.Message);
            }
        }

        /// <summary>
        /// Enables or disables both view items and dims them and their checkmarks to 0.4 when
        /// disabled, back to 1 when enabled.
        /// </summary>
        public void EnableProtocolMenu(bool status)
        {            
            this.showselected.IsEnabled = status;
            this.showall.IsEnabled = status;
            if (status)
            {
                this.showselected.Opacity = 1;
                this.showall.Opacity = 1;
                this.SelectedProtocolImage.Opacity = 1;
                this.ShowAllProtocolImage.Opacity = 1;
            }
            else
            {
                this.showselected.Opacity = 0.4;
                this.showall.Opacity = 0.4;
                this.SelectedProtocolImage.Opacity = 0.4;
                this.ShowAllProtocolImage.Opacity = 0.4;
            }
            
        }

        public void EnableDisableProtocolsButton(bool status)
        {
            this.protocolsButton.IsEnabled = status;
        }

        /// <summary>
        /// The scramble flag is on only when "scramble" is exactly "1", and IKEv2 forces it off
        /// afterwards. Protocol 1 is IKEv2 with no transport, and 2 is OpenVPN with "tcp" when
        /// protocolType is exactly "TCP", otherwise "udp". A protocol value other than these two
        /// exact strings leaves the SDK protocol unchanged.
        /// </summary>
        public void SingleProtocolSDKSet()
        {
            if (ConfigurationManager.AppSettings["scramble"].ToString().Equals("1"))
                this.sdkObject._openVpnScramble = true;
            else
                this.sdkObject._openVpnScramble = false;

            if (ConfigurationManager.AppSettings["protocol"].ToString().Equals("IKEv2"))
            {
                this.sdkObject.SetProtocol(1, null);
                this.sdkObject._openVpnScramble = false;
            }
            else if (ConfigurationManager.AppSettings["protocol"].ToString().Equals("OpenVPN"))
            {
                if (ConfigurationManager.AppSettings["protocolType"].ToString().Equals("TCP"))
                    this.sdkObject.SetProtocol(2, "tcp");
                else
                    this.sdkObject.SetProtocol(2, "udp");
            }
            
        }

        /// <summary>
        /// "0" selects the single-protocol panel, and any other value shows all protocols; these
        /// are the values SaveSelectedProtocolView writes.
        /// </summary>
        public void SetProtocolView()
        {
            if (ConfigurationManager.AppSettings["protocolPanel"].ToString().Equals("0"))
            {
                AllProtocol.Visibility = Visibility.Collapsed;
                SimpleProtocol.Visibility = Visibility.Visible;
                SelectedProtocolImage.Source = new BitmapImage(new Uri("/Assets/checkmark.png", UriKind.Relative));
            }
            else
            {
                SimpleProtocol.Visibility = Visibility.Collapsed;
                AllProtocol.Visibility = Visibility.Visible;
                ShowAllProtocolImage.Source = new BitmapImage(new Uri("/Assets/checkmark.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Case-insensitive match. protocolType is consulted only when the protocol is not IKEv2,
        /// and any type other than tcp checks UDP.
        /// </summary>
        public void ActivateRadioButtons()
        {
            if (ConfigurationManager.AppSettings["protocol"].ToString().ToLower().Equals("ikev2"))
                IKEv2RadioButton.IsChecked = true;
            else if(ConfigurationManager.AppSettings["protocolType"].ToString().ToLower().Equals("tcp"))
                TCPRadioButton.IsChecked = true;
            else
                UDPRadioButton.IsChecked = true;
        }

        /// <summary>
        /// A NoNetwork window is created only when the monitor has none, so repeated calls do not
        /// stack them. The tray icon and this window are then hidden while it is shown.
        /// </summary>
        public void ShowNoConnection()
        {
            if (this.sdkObject.nonetworkwindow == null)
            {
                NoNetwork nnw = new NoNetwork(this.sdkObject, this);
                nnw.Show();
            }
            HideShowTrayIcon(Visibility.Collapsed);
            Hide();
        }

        public void HideShowTrayIcon(Visibility value)
        {
            taskbaricon.Visibility = value;
        }

        /// <summary>
        /// The protocol is applied to the SDK first and then saved as { protocol, transport, null
        /// }, the same shape the OpenVPN handlers use.
        /// </summary>
        private void IKEv2RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("MainPanel - IKEv2");
            this.sdkObject.SetProtocol(1, null);
            string[] protocolInfo = { "IKEv2", "", null };
            api.SaveProtocol(protocolInfo);
        }

        private void TCPRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("MainPanel - TCP");
            // The TAP driver check runs before OpenVPN is selected, so the install prompt appears
            // before SetProtocol.
            VerifyTapDriver();
            this.sdkObject.SetProtocol(2, "tcp");
            string[] protocolInfo = { "OpenVPN", "TCP", null };
            api.SaveProtocol(protocolInfo);
        }

        private void UDPRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("MainPanel - UDP");
            VerifyTapDriver();
            this.sdkObject.SetProtocol(2, "udp");
            string[] protocolInfo = { "OpenVPN", "UDP", null };
            api.SaveProtocol(protocolInfo);
        }

        /// <summary>
        /// When the driver is missing, the window is dimmed to 0.5 while the modal InstallMessage
        /// blocks, and restored to full opacity after the dialog closes, whatever it returned.
        /// </summary>
        public void VerifyTapDriver()
        {
            if (!this.sdkObject.CheckTapDriverInstalled())
            {
                InstallMessage installmsg = new InstallMessage(this.sdkObject);
                this.Opacity = 0.5;
                installmsg.ShowDialog();
                this.Opacity = 1;
            }
        }

        /// <summary>
        /// Hides this window; ProtocolSettings receives it through setMainPanel.
        /// </summary>
        private void ShowDetailProtocolWindow(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("Protocol detailed window view");
            ProtocolSettings ps = new ProtocolSettings();
            ps.setSDKManager(sdkObject);
            ps.setMainPanel(this);
            ps.Show();
            this.Hide();
        }

        /// <summary>
        /// Shows the error panel in place of the network info and switches to the dark gear used on
        /// the error background.
        /// </summary>
        public void VPNError()
        {
            NetworkInfoShow(Visibility.Collapsed);
            this.ErrorVPN.Visibility = Visibility.Visible;
            this.gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
        }


        private void CustomerSupport(object sender, MouseButtonEventArgs e)
        {
            OpenBrowserLinks(3);
        }

        private void MenuItem_Tos(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("Main Panel - Settings ToS");
            OpenBrowserLinks(1);
        }
        private void MenuItem_PrivacyPolicy(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("Main Panel - Settings PrivactyPolicy");
            OpenBrowserLinks(2);
        }
        

        /// <summary>
        /// Same steps as the tray Quit item: disconnect if connected, then close with closeApp set
        /// so Window_Closing shuts the app down.
        /// </summary>
        private void MenuItem_Quit(object sender, RoutedEventArgs e)
        {
            if (Connect.Content.Equals("Disconnect"))
            {
                sdkObject.DisconnectVPN(sdkObject.sdkManager);
            }            
            MixpanelNotification.SendNotification("Main Panel - Settings Quit");
            closeApp = true;
            this.Close();
        }

        /// <summary>
        /// Logs out through a fresh APICommon and disconnects a live tunnel. signOut is set before
        /// Close so Window_Closing takes the sign-out branch back to the splash window.
        /// </summary>
        public void MenuItem_Signout(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("Main Panel - Settings Sign out");
            APICommon api = new APICommon();
            api.logOut();
            close = false;
            if (Connect.Content.Equals("Disconnect"))
            {
                sdkObject.DisconnectVPN(sdkObject.sdkManager);
            }
            signOut = true;
            this.Close();
        }



        /// <summary>
        /// value picks the tray icon, and for every state except "regular" obj must be the matching
        /// balloon control for the cast: NotifyBalloonConnected for "connected",
        /// NotifyBalloonWarning for "reconnecting", and so on. Balloons slide in and close after
        /// 5000 ms. Unknown values change nothing.
        /// </summary>
        public void setNotifyIcon(string value, Object obj)
        {            
            switch (value)
            {
                case "regular":
                    taskbaricon.Icon = ResourceFile.icontray_regular;                    
                    break;
                case "connected":
                    taskbaricon.Icon = ResourceFile.icontray_connected;
                    taskbaricon.ShowCustomBalloon((NotifyBalloonConnected)obj, PopupAnimation.Slide, 5000);
                    break;
                case "reconnecting":
                    taskbaricon.Icon = ResourceFile.icontray_warning;
                    taskbaricon.ShowCustomBalloon((NotifyBalloonWarning)obj, PopupAnimation.Slide, 5000);
                    break;
                case "nonetwork":
                    taskbaricon.Icon = ResourceFile.icontray_nonetwork;
                    taskbaricon.ShowCustomBalloon((NotifyBalloonNoNetwork)obj, PopupAnimation.Slide, 5000);
                    break;
                case "error":
                    taskbaricon.Icon = ResourceFile.icontray_error;
                    taskbaricon.ShowCustomBalloon((NotifyBalloonError)obj, PopupAnimation.Slide, 5000);
                    break;
                default:
                    break;
            }

           

        }

        private void Connect_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }        
    }
}
