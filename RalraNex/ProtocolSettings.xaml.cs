/*
 * Window that lets the user pick IKEv2, OpenVPN over TCP or OpenVPN over UDP, plus a scramble
 * option for the OpenVPN choices. setSDKManager and setMainPanel supply the monitor and the main
 * window. On load the monitor becomes the DataContext, and the checkboxes are filled from app
 * settings. Each protocol handler makes the three choices exclusive, saves the result of
 * ProtocolInfo through APICommon and sends the new protocol to the monitor. Connecting goes
 * through the monitor, and OpenVPN shows a TAP driver install dialog when the driver is missing.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for ProtocolSettings.xaml
    /// </summary>
    public partial class ProtocolSettings : Window
    {
        private SDKMonitor sdkManager;
        /// <summary>
        /// Slots: [0] is IKEv2 or OpenVPN, [1] is TCP, UDP, or empty for IKEv2, and [2] is the
        /// scramble flag "1" or "0". ProtocolInfo refills them before each save.
        /// </summary>
        private string[] protocolInfo = new string[3];
        private VPNWindow mainvpnwindow;
        /// <summary>
        /// Starts true, so Window_Closing shows the main window again only after goBackMainPanel
        /// has cleared it; closing any other way does not show the main window.
        /// </summary>
        private bool close = true;
        DoubleAnimation da = new DoubleAnimation();
        RotateTransform rt = new RotateTransform();

        /// <summary>
        /// sdkManager is still null here. Window_Loaded sets DataContext again, so setSDKManager
        /// and setMainPanel must be called before the window is shown.
        /// </summary>
        public ProtocolSettings()
        {
            InitializeComponent();
            DataContext = sdkManager;
        }

        public void setSDKManager(SDKMonitor sdk)
        {
            sdkManager = sdk;
        }

        public void setMainPanel(VPNWindow mainvpn)
        {
            mainvpnwindow = mainvpn;
        }

        /// <summary>
        /// IKEv2 has no transport or scrambling, so both transport boxes are cleared, scramble is
        /// disabled and unchecked, and its labels are dimmed to 0.5.
        /// </summary>
        private void IKEv2_Checked(object sender, RoutedEventArgs e)
        {
            TCP.IsChecked = false;
            UDP.IsChecked = false;
            scramble.IsEnabled = false;
            scramble.IsChecked = false;
			
			scrambleText1.Opacity = 0.5;
            scrambleText2.Opacity = 0.5;
            scrambleText3.Opacity = 0.5;


            if (scramble.IsChecked == true)
            {
                protocolInfo[2] = "1";
            }
            else
            {
                protocolInfo[2] = "0";
            }

            SaveSettings();
            MixpanelNotification.SendNotification("ProtocolsWindow - IKEv2");
            // The monitor gets code 1 with a null transport for IKEv2, and code 2 with "tcp" or
            // "udp" for the OpenVPN handlers below.
            sdkManager.SetProtocol(1, null);

        }

        /// <summary>
        /// OpenVPN transports re-enable scramble without changing its checked state. Here the TAP
        /// driver check, which may open a modal install dialog, runs before the settings are saved.
        /// </summary>
        private void TCP_Checked(object sender, RoutedEventArgs e)
        {
            IKEv2.IsChecked = false;
            UDP.IsChecked = false;
            scramble.IsEnabled = true;
            scrambleText1.Opacity = 0.8;
            scrambleText2.Opacity = 0.8;
            scrambleText3.Opacity = 0.8;
            VerifyTapDriver();
            SaveSettings();
            MixpanelNotification.SendNotification("ProtocolsWindow - TCP"); 
            sdkManager.SetProtocol(2, "tcp");
           

        }

        private void UDP_Checked(object sender, RoutedEventArgs e)
        {
            IKEv2.IsChecked = false;
            TCP.IsChecked = false;
            scrambleText1.Opacity = 0.8;
            scrambleText2.Opacity = 0.8;
            scrambleText3.Opacity = 0.8;
            scramble.IsEnabled = true;
            // In this handler the settings are saved and reported before the TAP driver check, the
            // reverse of TCP_Checked.
            SaveSettings();
            MixpanelNotification.SendNotification("ProtocolsWindow - UDP");
            VerifyTapDriver();
            sdkManager.SetProtocol(2, "udp");

        }

        /// <summary>
        /// Only the monitor is updated here; this handler does not call SaveSettings, so the
        /// scramble slot is written at the next protocol change.
        /// </summary>
        private void scramble_Click(object sender, RoutedEventArgs e)
        {
            if (scramble.IsChecked == true)
            {
                sdkManager.SetScramble(true);
                MixpanelNotification.SendNotification("ProtocolsWindow - ScrambleOn");
            }
            else
            {
                MixpanelNotification.SendNotification("ProtocolsWindow - ScrambleOff");
                sdkManager.SetScramble(false);
            }
        }

        private void SetInitValues()
        {
            try
            {
                // A missing key makes ToString throw, and the catch reports it to Bugsnag. A
                // protocol other than IKEv2 or OpenVPN leaves the boxes as they were, and any
                // protocolType other than TCP selects UDP.
                if (ConfigurationManager.AppSettings["scramble"].ToString().Equals("1"))
                {
                    scramble.IsChecked = true;
                }
                else
                {
                    scramble.IsChecked = false;
                }

                if (ConfigurationManager.AppSettings["protocol"].ToString().Equals("IKEv2"))
                {
                    TCP.IsChecked = false;
                    UDP.IsChecked = false;
                    IKEv2.IsChecked = true;
                }
                else if (ConfigurationManager.AppSettings["protocol"].ToString().Equals("OpenVPN"))
                {
                    IKEv2.IsChecked = false;

                    if (ConfigurationManager.AppSettings["protocolType"].ToString().Equals("TCP"))
                    {
                        UDP.IsChecked = false;
                        TCP.IsChecked = true;
                    }
                    else
                    {
                        UDP.IsChecked = true;
                        TCP.IsChecked = false;
                    }
                }
            }catch(Exception e)
                {
                    BugsnagNotification.SendNotification("[ProtocolSettings SetInitValues] " + e.Message);
                }
            
        }

        /// <summary>
        /// Example: OpenVPN with TCP checked and scramble on yields ["OpenVPN", "TCP", "1"]. The
        /// same array instance is filled and returned on every call.
        /// </summary>
        private String[] ProtocolInfo()
        {
            if (scramble.IsChecked == true)
            {
                protocolInfo[2] = "1";
            }
            else
            {
                protocolInfo[2] = "0";
            }


            if (IKEv2.IsChecked == true)
            {
                protocolInfo[0] = "IKEv2";
                protocolInfo[1] = "";
            }
            else
            {
                protocolInfo[0] = "OpenVPN";

                if (TCP.IsChecked == true)
                    protocolInfo[1] = "TCP";
                else
                    protocolInfo[1] = "UDP";
            }

            return protocolInfo;
        }

        private void backarrow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            goBackMainPanel();
        }

        /// <summary>
        /// Clearing close makes Window_Closing reactivate the main window's radio buttons and show
        /// it again.
        /// </summary>
        public void goBackMainPanel()
        {
            close = false;
            this.Close();
        }

        public void SaveSettings()
        {
            APICommon api = new APICommon();
            api.SaveProtocol(ProtocolInfo());
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = sdkManager;
            SetInitValues();
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (close == false)
            {
                mainvpnwindow.ActivateRadioButtons();
                mainvpnwindow.Show();
            }

        }

        /// <summary>
        /// OpenVPN needs the TAP driver, so if it is missing the install dialog opens instead of
        /// connecting. On both connecting paths the window registers itself with the monitor before
        /// ConnectToVPN uses the monitor's current locationName.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            if(IKEv2.IsChecked == false)
            {
                if (sdkManager.CheckTapDriverInstalled() == true)
                {
                    sdkManager.setProtocolWindow(this);
                    MixpanelNotification.SendConnectNotification("ProtocolsWindow - Connect");
                    sdkManager.ConnectToVPN(sdkManager.locationName);
                }
                else
                {
                    InstallMessage install = new InstallMessage(sdkManager);
                    // The window stays dimmed while the modal dialog is open, because ShowDialog
                    // blocks until it closes, and full opacity returns afterwards.
                    this.Opacity = 0.5;
                    install.ShowDialog();
                    this.Opacity = 1;
                }
            }
            else
            {
                sdkManager.setProtocolWindow(this);
                MixpanelNotification.SendConnectNotification("ConnectProtocols");
                sdkManager.ConnectToVPN(sdkManager.locationName);
            }
            
        }

        /// <summary>
        /// The animation settings are reapplied on every call. Passing null to BeginAnimation
        /// removes the running rotation from the angle.
        /// </summary>
        public void SpinnerAnimation(bool animate)
        {
            da.From = 0;
            da.To = 360;
            // One full 0 to 360 degree turn per second, repeated until it is stopped.
            da.Duration = new Duration(TimeSpan.FromSeconds(1));
            da.RepeatBehavior = RepeatBehavior.Forever;
            spinner.RenderTransform = rt;
            spinner.RenderTransformOrigin = new Point(0.5, 0.5);

            if (animate == true)
            {
                rt.BeginAnimation(RotateTransform.AngleProperty, da);
            }
            else
            {
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        /// <summary>
        /// Shows the install dialog only when the monitor reports the driver missing;
        /// InstallTapDriver below opens it unconditionally.
        /// </summary>
        public void VerifyTapDriver()
        {
            if (sdkManager.CheckTapDriverInstalled() == false)
            {
                InstallMessage install = new InstallMessage(sdkManager);
                this.Opacity = 0.5;
                install.ShowDialog();
                this.Opacity = 1;
            }
        }

        public void InstallTapDriver(object sender, MouseButtonEventArgs e)
        {
            InstallMessage install = new InstallMessage(sdkManager);
            this.Opacity = 0.5;
            install.ShowDialog();
            this.Opacity = 1;
        }
    }
}
