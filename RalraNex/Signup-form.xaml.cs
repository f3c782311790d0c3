/*
 * Runs the sign-up window: the embedded browser opens the configured account-creation page and
 * watches for the local sso redirect. When the redirect appears, its code is parsed with the same
 * markers as in the sign-in form and exchanged for a token, and then the form closes. A successful
 * exchange hands off to a SubscriptionMessage showing "You're almost there!"; otherwise
 * Window_Closing shows the splash again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Configuration;
using Newtonsoft.Json.Linq;
using WpfAnimatedGif;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for Signup_form.xaml
    /// </summary>
    public partial class Signup_form : Window
    {
        MainWindow mainsplashwindow;
        APICommon common = new APICommon();
        /// <summary>
        /// Set only after a non-empty token response; while it is false, closing the form brings
        /// back the splash.
        /// </summary>
        bool signedUp;

        public Signup_form()
        {
            InitializeComponent();

        }

        public void setSplashWindow(MainWindow splash)
        {
            mainsplashwindow = splash;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (signedUp == false)
            {
                // Unlike the sign-in form, only Show is called here; the splash's ishidden flag
                // and taskbar icon are left as they are.
                mainsplashwindow.Show();
            }
        }

        private void signupbrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            signupbrowser.Visibility = Visibility.Visible;
            ProgBar.Visibility = Visibility.Hidden;

        }
        private void signupbrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {

            RemoveJSErrors.SuppressScriptErrors((WebBrowser)sender, true);
            signupbrowser.Visibility = Visibility.Hidden;
            ProgBar.Visibility = Visibility.Visible;
            if (e.Uri.OriginalString.Contains("http://localhost/sso?"))
            {
                string codeMarker = "code=";
                string scopeMarker = "&scope=";
                int codeStart = e.Uri.AbsoluteUri.IndexOf(codeMarker);
                int scopeStart = e.Uri.AbsoluteUri.IndexOf(scopeMarker);
                string code = codeStart >= 0 && scopeStart > codeStart ? e.Uri.AbsoluteUri.Substring(codeStart + codeMarker.Length, scopeStart - codeStart - codeMarker.Length) : null;
                string response = code == null ? null : common.GetTokenJSON(ConfigurationManager.AppSettings["exchangeEndPoint"].ToString(), code);

                // Both events are sent for every redirect, before the exchange result is checked.
                MixpanelNotification.SendNotification("Successful Sign Up");
                MixpanelNotification.SendNotification("Successful Sign In");

                if (!String.IsNullOrEmpty(response))
                {
                    signedUp = true;
                    SubscriptionMessage message = new SubscriptionMessage();
                    message.WindowState = System.Windows.WindowState.Normal;
                    message.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    message.setMainWindow(mainsplashwindow);
                    message.setMessage("You're almost there!");
                    message.Show();
                }
                // The redirect is cancelled every time so the browser never loads it. Close then
                // triggers Window_Closing, which checks signedUp.
                e.Cancel = true;
                Close();
            }
            else
                if (e.Uri.OriginalString.Contains("?deny=1"))
            {
                e.Cancel = true;
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            signupbrowser.Navigate(ConfigurationManager.AppSettings["createAccountPage"].ToString());            
            MixpanelNotification.SendNotification("Sign Up");
        }
    }
}
