/*
 * A tray-resident window shown while there is no network, holding the main VPN window and the SDK
 * monitor passed to its constructor and owning its own tray icon with a Quit menu. When loaded it
 * hands itself to the monitor through setNoNetworkWindow. Closing is intercepted: unless the close
 * flag is set, the window only hides to the tray, and a left click on the tray icon brings it
 * back. Connected sets the flag, swaps tray icons and restores the main window. Sign-out sets both
 * flags so that closing disconnects the VPN and closes the main window too.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for NoNetwork.xaml
    /// </summary>
    public partial class NoNetwork : Window
    {

        private VPNWindow vpnmainwindow;
        private SDKMonitor sdkManager;
        /// <summary>
        /// Set by Connected and MenuItem_Signout; while it is false, Window_Closing cancels the
        /// close and hides the window instead.
        /// </summary>
        private bool close = false;
        /// <summary>
        /// Only MenuItem_Signout sets this, which sends Window_Closing down its sign-out branch.
        /// </summary>
        bool signOut = false;
        ContextMenu contextmenu = new ContextMenu();
        TaskbarIcon taskbaricon = new TaskbarIcon();
        MenuItem QuitOption = new MenuItem();

        public NoNetwork(SDKMonitor sdk, VPNWindow vpnmain)
        {
            vpnmainwindow = vpnmain;
            sdkManager = sdk;
            InitializeComponent();
            this.SetupNotifyIcon();
            this.ContextMenuSet();

        }

        /// <summary>
        /// The flag must be set before Close, or Window_Closing would cancel the close and merely
        /// hide this window. This window's tray icon is disposed, and the main window's tray icon
        /// is made visible in its place.
        /// </summary>
        public void Connected()
        {
            close = true;
            taskbaricon.Dispose();
            vpnmainwindow.HideShowTrayIcon(Visibility.Visible);
            vpnmainwindow.Show();
            this.Close();
        }

        public void SetupNotifyIcon()
        {
            taskbaricon.Icon = ResourceFile.icontray_nonetwork;
        }

        public void ContextMenuSet()
        {

            QuitOption.Header = "Quit";
            QuitOption.Click += (QuitOption_Click);
            contextmenu.Items.Add(QuitOption);
            taskbaricon.ContextMenu = contextmenu;
            taskbaricon.TrayLeftMouseDown += new RoutedEventHandler(Taskbaricon_TrayLeftMouseDown);

        }

        /// <summary>
        /// Undoes the hide done in Window_Closing by putting the window back in the taskbar and
        /// showing it.
        /// </summary>
        private void Taskbaricon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            this.ShowInTaskbar = true;
            this.Show();
        }

        /// <summary>
        /// Both flags are set before Close so that Window_Closing disconnects and closes the main
        /// window rather than hiding this one.
        /// </summary>
        public void MenuItem_Signout(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("Main Panel - Settings Sign out");
            APICommon api = new APICommon();
            api.logOut();
            signOut = true;
            close = true;
            this.Close();
        }

        private void MenuItem_Tos(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("NoNetwork - Settings ToS");
            OpenBrowserLinks(1);
        }

        private void MenuItem_PrivacyPolicy(object sender, RoutedEventArgs e)
        {
            MixpanelNotification.SendNotification("NoNetwork - Settings PrivactyPolicy");
            OpenBrowserLinks(2);
        }

        /// <summary>
        /// 1 opens the address stored under the Tos app setting and 2 the PrivacyPolicy one; any
        /// other value does nothing.
        /// </summary>
        private void OpenBrowserLinks(int link)
        {
            if (link == 1)
            {
                System.Diagnostics.Process.Start(ConfigurationManager.AppSettings["Tos"].ToString());
            }
            else if (link == 2)
            {
                System.Diagnostics.Process.Start(ConfigurationManager.AppSettings["PrivacyPolicy"].ToString());
            }

        }

        private void QuitOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception d)
            {
                BugsnagNotification.SendNotification("[Quit Option - Nonetwork] " + d.Message);
            }

        }

        /// <summary>
        /// Keeps the gear image in step with the menu: white while Menu is open, dark when it is
        /// closed. The Contains checks leave any other image as it is.
        /// </summary>
        private void SetGearIcon(object sender, RoutedEventArgs e)
        {
            if (Menu.IsOpen == true)
            {
                if (gearicon.Source.ToString().Contains("/Assets/gearicondark.png"))
                {
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicon_white.png", UriKind.Relative));
                }
            }
            else
            {
                if (gearicon.Source.ToString().Contains("/Assets/gearicon_white.png"))
                {
                    gearicon.Source = new BitmapImage(new Uri("/Assets/gearicondark.png", UriKind.Relative));
                }
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sdkManager.setNoNetworkWindow(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (signOut == true)
            {
                MixpanelNotification.SendNotification("TrayMenu - Sign Out");
                taskbaricon.Dispose();
                sdkManager.DisconnectVPN(sdkManager.sdkManager);
                vpnmainwindow.signOut = true;
                vpnmainwindow.Close();
            }
            else
            {
                if (close != true)
                {
                    // Cancelling keeps the window object alive, so the tray icon handler can show
                    // it again later.
                    e.Cancel = true;
                    this.Hide();
                    this.ShowInTaskbar = false;
                }
            }

        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The gear's context menu is anchored to the gear icon before Menu is opened.
        /// </summary>
        private void gearicon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            gearicon.ContextMenu.PlacementTarget = gearicon;
            Menu.IsOpen = true;
        }
    }
}
