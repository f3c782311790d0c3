/*
 * Runs a small window that installs a TAP driver through the shared SDK monitor and shows its
 * progress on a single button. SetButtonIcon redraws that button from an option code. Code 1 shows
 * the spinning install state, 2 shows success and closes the window after 1.5 seconds, and 3 shows
 * failure. Button clicks start another install. RetryCount ties clicks to failures, so after a
 * second failed attempt the button opens customer support instead.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace RalraNex
{
    public partial class InstallMessage : Window
    {
        SDKMonitor sdkManager;
        /// <summary>
        /// Starts at 1 and only rises when the clicked button reads "Retry", so it reaches 2 after
        /// one retry and no higher through this path.
        /// </summary>
        int RetryCount = 1;

        public InstallMessage(SDKMonitor sdk)
        {
            sdkManager = sdk;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sdkManager.setInstallMessageWindow(this);
        }

        async Task ClosingTasks(bool close)
        {
            // The 1.5-second pause keeps the success or failure icon visible; with close false the
            // method only waits.
            await Task.Delay(1500);
            if (close)
                Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Trace: the first click reads the install text, so it installs with RetryCount 1. A
            // failure shows Retry, and that click raises the count to 2 and installs again. A
            // second failure shows the support message, and the next click lands here and opens
            // the CustomerSupport setting with Process.Start.
            if(RetryCount >= 2)
            { 
                Process.Start(ConfigurationManager.AppSettings["CustomerSupport"].ToString());
                Close();
            }
            else
            {
                Button btn = sender as Button;
                // The label lives inside the button's control template, so it is looked up by name
                // through the template rather than used as a field.
                var textBlock = (TextBlock)btn.Template.FindName("btnText", btn);
                if (textBlock.Text.Equals("Retry"))
                    RetryCount++;
                sdkManager.InstallTapDriver();
            }

        }

        DoubleAnimation da = new DoubleAnimation();
        RotateTransform rt = new RotateTransform();

        /// <summary>
        /// Reuses one DoubleAnimation and one RotateTransform to turn the spinner from 0 to 360
        /// degrees each second about its centre. Passing null to BeginAnimation removes the running
        /// animation, which stops the turn.
        /// </summary>
        public void SpinnerAnimation(bool animate)
        {
            da.From = 0;
            da.To = 360;
            da.Duration = new Duration(TimeSpan.FromSeconds(1));
            da.RepeatBehavior = RepeatBehavior.Forever;
            btnInstallSpinner.RenderTransform = rt;
            btnInstallSpinner.RenderTransformOrigin = new Point(0.5, 0.5);
            if (animate)
                rt.BeginAnimation(RotateTransform.AngleProperty, da);
            else
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
        }


        /// <summary>
        /// This is async void, so callers regain control at the first await, before the 1.5-second
        /// pause in cases 2 and 3 ends. The border and label come from btnInstall's template by
        /// name.
        /// </summary>
        public async void SetButtonIcon(int option)
        {
            var border = (Border) btnInstall.Template.FindName("btnBorder", btnInstall);
            var textblock = (TextBlock)btnInstall.Template.FindName("btnText", btnInstall);
            switch (option)
            {
                case 1:
                    btnInstallSpinner.Margin = new Thickness(0, 0, 0, 36);
                    SpinnerAnimation(true);
                    SetProgressText("Installing TAPdriver", "");
                    // A green border marks the install in progress, and the label is hidden so
                    // only the spinner shows.
                    border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#05D480"));
                    textblock.Visibility = Visibility.Collapsed;
                    btnInstallSpinner.Visibility = Visibility.Visible;
                    break;
                case 2:
                {
                    SpinnerAnimation(false);
                    btnInstallSpinner.Margin = new Thickness(0, 0, 0, 34);
                    btnInstallSpinner.Height = 28;
                    btnInstallSpinner.Width = 28;

                    var logo = new BitmapImage();
                    logo.BeginInit();
                    logo.UriSource = new Uri("/Assets/success.png", UriKind.Relative);
                    logo.EndInit();

                    WpfAnimatedGif.ImageBehavior.SetAnimatedSource(btnInstallSpinner, logo);
                    // Setting a zero repeat and then Forever changes the property twice, so the
                    // value is written anew even when it already held Forever.
                    WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, new RepeatBehavior(0));
                    WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, RepeatBehavior.Forever);

                    SetProgressText("The installation was successful,","you are now able to connect");
                    await ClosingTasks(true);
                    break;
                }
                case 3:
                    SpinnerAnimation(false);
                    // RetryCount stays 1 until the user has clicked Retry once, so the first
                    // failure offers a retry and a later one gives up.
                    if (RetryCount < 2)
                    {
                        SetProgressText("The installation failed", "");
                        border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F85253"));

                        btnInstallSpinner.Margin = new Thickness(0, 0, 0, 34);
                        btnInstallSpinner.Height = 28;
                        btnInstallSpinner.Width = 28;

                        var logo = new BitmapImage();
                        logo.BeginInit();
                        logo.UriSource = new Uri("/Assets/failed.png", UriKind.Relative);
                        logo.EndInit();

                        WpfAnimatedGif.ImageBehavior.SetAnimatedSource(btnInstallSpinner, logo);
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, new RepeatBehavior(0));
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, RepeatBehavior.Forever);

                        // The failed icon shows for 1.5 seconds. Then the spinner is hidden and
                        // reloaded with the green spinner for the next attempt, and the label
                        // becomes a red "Retry" that Button_Click counts.
                        await ClosingTasks(false);
                        btnInstallSpinner.Visibility = Visibility.Collapsed;

                        var btnSpinner = new BitmapImage();
                        btnSpinner.BeginInit();
                        btnSpinner.UriSource = new Uri("/Assets/spinnergreen.gif", UriKind.Relative);
                        btnSpinner.EndInit();

                        WpfAnimatedGif.ImageBehavior.SetAnimatedSource(btnInstallSpinner, btnSpinner);
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, new RepeatBehavior(0));
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, RepeatBehavior.Forever);

                        textblock.Foreground = new SolidColorBrush(Colors.Red);
                        textblock.Visibility = Visibility.Visible;
                        textblock.Text = "Retry";

                    }
                    else
                    {
                        // No Retry label is shown here, so the next click runs with RetryCount 2
                        // and goes to customer support.
                        SetProgressText("Unable to install, please contact", "our Customer Support");
                        border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F85253"));
                        textblock.Visibility = Visibility.Collapsed;

                        btnInstallSpinner.Margin = new Thickness(0, 0, 0, 35);
                        btnInstallSpinner.Width = 30;
                        btnInstallSpinner.Height = 26;

                        var logo = new BitmapImage();
                        logo.BeginInit();
                        logo.UriSource = new Uri("/Assets/red-arrow.png", UriKind.Relative);
                        logo.EndInit();

                        WpfAnimatedGif.ImageBehavior.SetAnimatedSource(btnInstallSpinner, logo);
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, new RepeatBehavior(0));
                        WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnInstallSpinner, RepeatBehavior.Forever);

                    }
                    break;
            }
        }

        public void SetProgressText(string line1, string line2)
        {
            progressLine1.Text = line1;
            progressLine2.Text = line2;
        }

    }
}
