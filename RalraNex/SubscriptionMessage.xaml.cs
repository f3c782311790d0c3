/*
 * Shows a subscription notice whose text and layout depend on the string passed to setMessage, and
 * opens a VPNWindow whenever the notice closes. setMainWindow must be called first, because the
 * closing handler hands that window on to the VPNWindow.
 */
using Hardcodet.Wpf.TaskbarNotification;
using RestSharp;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfAnimatedGif;


namespace RalraNex
{
    /// <summary>
    /// Interaction logic for SubscriptionMessage.xaml
    /// </summary>
    public partial class SubscriptionMessage : Window
    {
        MainWindow mainsplashwindow;
        public SubscriptionMessage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing here goes through Window_Closing, so this button also opens the VPN window.
            Close();
        }

        /// <summary>
        /// The layout is chosen by matching phrases in the text, and the first match wins. Callers'
        /// wording must keep "You're almost there", "Marketplace" with "expired", "iTunes" or
        /// "Google Play". Any other text keeps the default marketplace renewal line in renewalMessage.
        /// </summary>
        public void setMessage(string text)
        {
            // Clearing first makes each call replace the text. Margins and font size set by an
            // earlier call are not reset by a later one.
            message.Inlines.Clear();
            message.Inlines.Add(text);
            message.HorizontalAlignment = HorizontalAlignment.Center;
            message.VerticalAlignment = VerticalAlignment.Center;
            if (text.Contains("You're almost there"))
            {
                message.FontSize = 18;
                message.Margin = new Thickness(0, 2, -410, 0);
            }
            else
                if (text.Contains("Marketplace") && text.Contains("expired"))
                {
                    message.Margin = new Thickness(0, 2, -42, 0);
                    renewalMessage.Margin = new Thickness(95, 0, 0, 2);
                }

                else
                    if (text.Contains("iTunes"))
                    {
                        message.Margin = new Thickness(0, 2, -170, 0);
                        renewalMessage.Margin = new Thickness(10, 0, 49, 2);
                        message3.Margin = new Thickness(0, 2, 0, 0);
                        renewalMessage.Inlines.Clear();
                        renewalMessage.Inlines.Add("Please go to iTunes to renew your subscription.");
                        renewalMessage.HorizontalAlignment = HorizontalAlignment.Center;
                        renewalMessage.VerticalAlignment = VerticalAlignment.Center;
                    }
                    else
                        if (text.Contains("Google Play"))
                        {
                            message.Margin = new Thickness(0, 2, -170, 0);
                            renewalMessage.Margin = new Thickness(15,0, 0, 2);
                            message3.Margin = new Thickness(25, 2, 0, 0);
                            renewalMessage.Inlines.Clear();
                            renewalMessage.Inlines.Add("Please go to Google Play to renew your subscription.");
                            renewalMessage.HorizontalAlignment = HorizontalAlignment.Center;
                            renewalMessage.VerticalAlignment = VerticalAlignment.Center;
                        }
        }

        public void setMainWindow(MainWindow main)
        {
            mainsplashwindow = main;
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            // Always uses linklabel's address, whichever element raised the event. The address is
            // passed to the shell, which opens it with the system's default handler outside the
            // app.
            System.Diagnostics.Process.Start(linklabel.NavigateUri.ToString());
        }

        /// <summary>
        /// Every close, whether by the button or the title bar, builds a new SDKMonitor and
        /// VPNWindow, passes mainsplashwindow on, and shows the window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SDKMonitor SDK = new SDKMonitor();
            VPNWindow window = new VPNWindow();
            window.setSDKObject(SDK);
            window.setMainSplashWindow(mainsplashwindow);
            window.Show();
        }
    }
}
