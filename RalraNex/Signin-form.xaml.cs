/*
 * Drives sign-in: an embedded browser loads the configured login page, and every navigation is
 * checked for the local sso redirect. On that redirect, the code in the query is exchanged for a
 * token and the subscription status is fetched. The result leads to one of three things: an error
 * box with the splash window restored, a SubscriptionMessage, or a VPNWindow. setSplashWindow must
 * be called first, because these paths and Window_Closing dereference mainsplashwindow. SignFlag
 * tells Window_Closing whether the redirect was handled, so the splash is restored there only when
 * the user leaves before reaching it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Configuration;
using System.Windows.Threading;
using System.IO;
using Newtonsoft.Json.Linq;
using RalraNex;
using WpfAnimatedGif;
using System.Reactive.Linq;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for Signin_form.xaml
    /// </summary>
    public partial class Signin_form : Window
    {
        private MainWindow mainsplashwindow;
        APICommon common = new APICommon();
        /// <summary>
        /// Becomes true once the redirect is seen and never goes back, so Window_Closing leaves the
        /// splash to whichever branch handled the redirect.
        /// </summary>
        private bool SignFlag;
        public Signin_form()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loginbrowser.Navigate(ConfigurationManager.AppSettings["loginPage"].ToString());
        }

        /// <summary>
        /// Undoes the swap made in loginbrowser_Navigating: the progress bar shows while a page
        /// loads, and the browser comes back once loading finishes.
        /// </summary>
        private void loginbrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            ProgBar.Visibility = Visibility.Hidden;
            loginbrowser.Visibility = Visibility.Visible;
        }

        private void loginbrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            RemoveJSErrors.SuppressScriptErrors((WebBrowser)sender, true);
            loginbrowser.Visibility = Visibility.Hidden;
            ProgBar.Visibility = Visibility.Visible;
            
            Console.WriteLine(e.Uri.GetLeftPart(UriPartial.Path));

            // The match is case-sensitive and can fall anywhere in the string. Every matching
            // navigation is cancelled below, so the browser never loads the redirect page itself.
            if (e.Uri.OriginalString.Contains("http://localhost/sso?"))
            {
                SignFlag = true;

                string codeMarker = "code=";
                string scopeMarker = "&scope=";
                // The code is the text between "code=" and "&scope=". For
                // ".../sso?code=ab12&scope=openid", codeStart+5 starts at "ab12" and scopeStart-codeStart-5 gives a length
                // of 4. Without both markers, "code=" first (an error or a denial), there is no
                // code and no response, and the splash is shown again.
                int codeStart = e.Uri.AbsoluteUri.IndexOf(codeMarker);
                int scopeStart = e.Uri.AbsoluteUri.IndexOf(scopeMarker);
                string code = codeStart >= 0 && scopeStart > codeStart ? e.Uri.AbsoluteUri.Substring(codeStart + codeMarker.Length, scopeStart - codeStart - codeMarker.Length) : null;
                // With no code, the exchange call is skipped. A null or empty result falls to the
                // final else branch, the same as a failed exchange.
                string response = code == null ? null : common.GetTokenJSON(ConfigurationManager.AppSettings["exchangeEndPoint"].ToString(), code);

                if (!String.IsNullOrEmpty(response))
                {
                    SDKMonitor SDK = new SDKMonitor();
                    APICommon Api = new APICommon();
                    // This is fetched only after a non-empty token response. The literal "Error"
                    // is checked before the status is compared with the ValidSubscription setting.
                    string status = Api.GetSubscriptionStatus(ConfigurationManager.AppSettings["CheckSubscriptionEndPoint"].ToString());
                    MixpanelNotification.SendNotification("Successful Sign In");
                    // The browser view is restored before any dialog opens, since the navigation
                    // is cancelled in every branch below.
                    ProgBar.Visibility = Visibility.Hidden;
                    loginbrowser.Visibility = Visibility.Visible;
                    if (!string.IsNullOrEmpty(status) && !string.IsNullOrEmpty(response))
                    {
                        if (status == "Error")
                        {
                            MessageBox.Show("There was an error getting the subscription information", "RalraNex");

                            mainsplashwindow.ishidden = false;
                            mainsplashwindow.taskbaricon.Visibility = Visibility.Visible;
                            mainsplashwindow.Show();

                            e.Cancel = true;
                        }
                        else
                            if (status != ConfigurationManager.AppSettings["ValidSubscription"].ToString())
                        {
                            // A subscription_type of "0" gets the no-subscription text, and any
                            // other value gets the expiry text with the label from
                            // getSubscriptionEnvironment. For type "1" that label contains
                            // "Marketplace", so the text holds both "Marketplace" and "expired",
                            // which is what SubscriptionMessage.setMessage uses to pick its
                            // layout.
                            if (ConfigurationManager.AppSettings["subscription_type"].ToString() != "0")
                            {
                                SubscriptionMessage message = new SubscriptionMessage();
                                message.WindowState = System.Windows.WindowState.Normal;
                                message.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                                message.setMainWindow(mainsplashwindow);
                                // Closing this message opens a VPNWindow, so the flow continues
                                // there even when the subscription has expired.
                                message.setMessage("Your current " + getSubscriptionEnvironment() + " subscription for RalraNex is expired.");
                                e.Cancel = true;
                                message.Show();
                            }
                            else
                                if (ConfigurationManager.AppSettings["subscription_type"].ToString() == "0")
                                {
                                    SubscriptionMessage message = new SubscriptionMessage();
                                    message.WindowState = System.Windows.WindowState.Normal;
                                    message.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                                    message.setMainWindow(mainsplashwindow);
                                    message.setMessage("Your account does not have a subscription for RalraNex.");
                                    e.Cancel = true;
                                    message.Show();
                                }

                        }
                        else
                        {
                            // The SDKMonitor created above is used only here, and the taskbar icon
                            // stays hidden while the VPN window is open.
                            VPNWindow window = new VPNWindow();
                            window.setSDKObject(SDK);
                            window.setMainSplashWindow(mainsplashwindow);
                            mainsplashwindow.taskbaricon.Visibility = Visibility.Hidden;
                            window.Show();

                            e.Cancel = true;
                            Close();

                        }
                    }
                    else
                    {
                        // Reached when the status call returns null or empty.
                        BugsnagNotification.SendNotification("[Sign in] - Unable to get subscription status");
                        MessageBox.Show("Unable to get subscription status.");
                        mainsplashwindow.ishidden = false;
                        mainsplashwindow.taskbaricon.Visibility = Visibility.Visible;
                        mainsplashwindow.Show();
                        e.Cancel = true;
                    }
                }
                else
                {
                    // Reached when no code was found or the token exchange returned nothing; the
                    // splash comes back with its taskbar icon.
                    mainsplashwindow.Show();
                    mainsplashwindow.ishidden = false;
                    mainsplashwindow.taskbaricon.Visibility = Visibility.Visible;
                    e.Cancel = true;
                }
                // Every redirect path ends here, so the window closes whatever the outcome.
                // Window_Closing then does nothing, because SignFlag is already true.
                Close();
            }
        }

        /// <summary>
        /// Maps subscription_type to the label used in the expiry text. "1", "2", "3" and "4" each
        /// get a label, with "2" and "4" sharing the same one. Any other value, including "0",
        /// gives an empty string. A missing setting makes ToString throw on null; that exception is
        /// reported and an empty string is returned.
        /// </summary>
        private string getSubscriptionEnvironment()
        {
            string return_value = "";
            try
            {
                switch (ConfigurationManager.AppSettings["subscription_type"].ToString())
                {
                    case "1":
                        return_value = "Synerex App Marketplace";
                        break;
                    case "2":
                        return_value = "iTunes";
                        break;
                    case "3":
                        return_value = "Google Play";
                        break;

                    case "4":
                        return_value = "iTunes";
                        break;

                    default:
                        return_value = "";
                        break;
                }

                return return_value;
            }
            catch (Exception ex)
            {                
                BugsnagNotification.SendNotification("[getSubscriptionEnvironment] - " + ex.Message);
                return "";
            }
        }

        public void setSplashWindow(MainWindow mainsplash)
        {
            mainsplashwindow = mainsplash;
        }

        /// <summary>
        /// Runs on every close, including the Close calls in loginbrowser_Navigating. When SignFlag
        /// is false, the user left before the redirect, so the splash and its taskbar icon are
        /// restored here.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (SignFlag == false)
            {
                mainsplashwindow.ishidden = false;
                mainsplashwindow.taskbaricon.Visibility = Visibility.Visible;
                mainsplashwindow.Show();
            }
        }
    }
}
