/*
 * Lets the user pick a VPN location from the monitor's destination list, narrow that list by
 * typing, or connect straight to the list's first entry with a floating button. Picking a row or
 * pressing the button hands the location to the SDK monitor. The public methods ConnectAnimation,
 * ErrorConnected, btnSelectedConnected and btnSelectedError show progress or the result, and the
 * result-showing ones close the window after one second through CloseWindow. The close flag
 * decides whether closing shows the main VPN window again. The search box holds its own watermark
 * text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using VpnSDK.Public.Interfaces;
using System.ComponentModel;
using System.Threading.Tasks;
using DynamicData.Binding;

namespace RalraNex
{
    public partial class Locations : Window
    {
        /// <summary>
        /// Holds the filtered matches; it is cleared and refilled on each search keystroke rather
        /// than replaced.
        /// </summary>
        public IObservableCollection<ILocation> tempDestinations { get; } = new ObservableCollectionExtended<ILocation>();
        /// <summary>
        /// mixpanelcontrol is true only between focusing the watermarked box and typing the first
        /// character, so each such search session sends one SearchLocation event.
        /// </summary>
        private bool stop = true, mixpanelcontrol;
        public bool connectfrombutton;
        private string connectedto = "Connect to ", searchwatermark = " Search Location...";
        Storyboard sb;
        SDKMonitor sdkMonitor;
        VPNWindow mainvpnwindow;
        Image selectedFlag;
        /// <summary>
        /// Starts true; CloseWindow and the back arrow set it false, which makes Window_Closing
        /// show the main window again.
        /// </summary>
        bool close = true;
        ILocation loc;

        public Locations(SDKMonitor sdk)
        {
            InitializeComponent();
            sdkMonitor = sdk;
            LocationsList.ItemsSource = sdkMonitor.Destinations;
            setSelectedLocationTop();
            SearchForegroundSet(false);
            sdkMonitor.setLocationsWindow(this);
        }

        public void setSelectedLocationTop()
        {
            // For "Best Available" only the country string is shown; any other choice reads as the
            // country, a colon and the city.
            if (sdkMonitor.country.Equals("Best Available"))
                lblSelected.Text = sdkMonitor.country;
            else
                lblSelected.Text = sdkMonitor.country+": "+sdkMonitor.city;
        }

        public void TopConnectedArea()
        {
            // When the status button reads Disconnect, the top band with the selected location is
            // shown. The search row then sits 60 pixels lower (80 against 20, 77 against 17),
            // matching the search line moved from -60 to 0 and the list from -50 to 10.
            if (sdkMonitor.StatusButton.Equals("Disconnect"))
            {
                lblSelected.Visibility = Visibility.Visible;
                CheckImage.Visibility = Visibility.Visible;
                ConnectedLine.Visibility = Visibility.Visible;
                searchicon.Margin = new Thickness(38, 80, 0, 0);
                txtSearch.Margin = new Thickness(75, 77, 0, 0);
                searchLine.Y1 = 0; searchLine.Y2 = 0;
                scrollview.Margin = new Thickness(0, 10, 0, 0);
                LocationsList.Margin = new Thickness(15, 0, 0, 50);
            }
            else
            {
                lblSelected.Visibility = Visibility.Collapsed;
                CheckImage.Visibility = Visibility.Collapsed;
                ConnectedLine.Visibility = Visibility.Collapsed;
                searchicon.Margin = new Thickness(38, 20, 0, 0);
                txtSearch.Margin = new Thickness(75, 17, 0, 0);
                searchLine.Y1 = -60; searchLine.Y2 = -60;
                scrollview.Margin = new Thickness(0, -50, 0, 0);
                LocationsList.Margin = new Thickness(15, 0, 0, 50);
            }
        }

        private void LocationsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A search that swaps or clears the list clears the selection too; that picks nothing.
            if (LocationsList.SelectedItem == null)
                return;
            // An offset of 0 counts as the top, which slides the connect button away once a row is
            // picked.
            AnimationButton(0);
            MixpanelNotification.SendConnectNotification("LocationsConnect");
            sdkMonitor.setLocation((ILocation)LocationsList.SelectedItem);
        }

        public void ConnectAnimation(bool connected)
        {
            if (!connected)
            {

                // Finds the selected row's flag image inside its generated container and data
                // template, swaps in a spinner picture, and starts the image's "spin" storyboard
                // at 75 times its speed. A failure in that lookup is ignored, and the picture then
                // stays still.
                var item = (ListBoxItem)LocationsList.ItemContainerGenerator.ContainerFromIndex(LocationsList.SelectedIndex);
                ContentPresenter c = FindVisualChild<ContentPresenter>(item);
                DataTemplate myDataTemplate = c.ContentTemplate;
                selectedFlag = (Image)myDataTemplate.FindName("flagImage", c);
                selectedFlag.Source = new BitmapImage(new Uri("/Assets/spinlocations.png", UriKind.Relative));
                try
                {
                    sb = (Storyboard)selectedFlag.FindResource("spin");
                    sb.Begin();
                    sb.SetSpeedRatio(75.0);
                }
                catch { }
            }
            else
            {
                // sb and selectedFlag are set only by the connecting branch, which must have run first;
                // ErrorConnected relies on the same.
                sb.Stop();
                selectedFlag.Source = new BitmapImage(new Uri("/Assets/success.png", UriKind.Relative));
                CloseWindow();
            }
        }

        public void ErrorConnected()
        {
            sb.Stop();
            selectedFlag.Source = new BitmapImage(new Uri("/Assets/failed.png", UriKind.Relative));
            CloseWindow();
        }

        /// <summary>
        /// Marks the close as intended before the one-second delay, so Window_Closing brings back
        /// the main window. Being async void, the caller continues at once.
        /// </summary>
        async void CloseWindow()
        {
            close = false;
            await ClosingTasks();
        }

        async Task ClosingTasks()
        {
            await Task.Delay(1000);
            Close();
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Any offset other than 0 slides the connect button into view; back at the top, it
            // slides out.
            AnimationButton(e.VerticalOffset);
        }

        private void btnSelected_Click(object sender, RoutedEventArgs e)
        {
            connectfrombutton = true;
            // Disabling the list stops a row selection from starting a second connection while
            // this one runs.
            LocationsList.IsEnabled = false;
            MixpanelNotification.SendConnectNotification("LocationsConnectBA");
            // loc is the first list entry captured in Window_Loaded, so the button connects to
            // whatever headed the list when the window opened.
            sdkMonitor.setLocation(loc);

            btnConnectText.Visibility = Visibility.Collapsed;
            btnConnectSpinner.Visibility = Visibility.Visible;
            SpinnerAnimation(true);
        }
 
        DoubleAnimation da = new DoubleAnimation();
        RotateTransform rt = new RotateTransform();

        /// <summary>
        /// Turns the button spinner once a second about its centre, reusing da and rt; passing null
        /// removes the running rotation.
        /// </summary>
        public void SpinnerAnimation(bool animate)
        {
            da.From = 0;
            da.To = 360;
            da.Duration = new Duration(TimeSpan.FromSeconds(1));
            da.RepeatBehavior = RepeatBehavior.Forever;
            btnConnectSpinner.RenderTransform = rt;
            btnConnectSpinner.RenderTransformOrigin = new Point(0.5, 0.5);
            if (animate)
                rt.BeginAnimation(RotateTransform.AngleProperty, da);
            else
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// Shows the success icon at 35 by 35, stops the rotation and closes after one second.
        /// </summary>
        public void btnSelectedConnected()
        {
            btnConnectSpinner.Height = 35;
            btnConnectSpinner.Width = 35;
            btnConnectSpinner.Source = new BitmapImage(new Uri("/Assets/success.png", UriKind.Relative));
            SpinnerAnimation(false);
            CloseWindow();
        }

        public void btnSelectedError()
        {
            btnConnectSpinner.Height = 35;
            btnConnectSpinner.Width = 35;

            var logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri("/Assets/failed.png", UriKind.Relative);
            logo.EndInit();

            WpfAnimatedGif.ImageBehavior.SetAnimatedSource(btnConnectSpinner, logo);
            // Setting a zero repeat and then Forever writes the repeat value anew even if it
            // already held Forever.
            WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnConnectSpinner, new RepeatBehavior(0));
            WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(btnConnectSpinner, RepeatBehavior.Forever);

            CloseWindow();
        }

        public void setMainVPNWindow(VPNWindow main)
        {
            mainvpnwindow = main;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Only an intended close (close false) shows the main window; a close that leaves
            // close true skips it.
            if (!close)
                mainvpnwindow.Show();
        }

        private void txtSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtSearch.Text))
            {
                mixpanelcontrol = false;
                SearchForegroundSet(false);
            }
        }

        private void txtSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus clears the box only when it holds the watermark, so typed text survives
            // refocusing.
            if (txtSearch.Text.Equals(searchwatermark))
            {
                mixpanelcontrol = true;
                SearchForegroundSet(true);
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text or the watermark restores the full list; SearchForegroundSet writes one
            // of these two values, so it resets the list as well.
            if (txtSearch.Text.Length == 0 || txtSearch.Text.Equals(searchwatermark))
            {
                LocationsList.ItemsSource = sdkMonitor.Destinations;
            }
            else
            {
                // Sends the search event once, at the first character typed after GotFocus cleared
                // the watermark.
                if(txtSearch.Text.Length == 1 && mixpanelcontrol)
                {
                    MixpanelNotification.SendNotification("SearchLocation");
                    mixpanelcontrol = false;
                }

                tempDestinations.Clear();
                foreach (var item in sdkMonitor.Destinations)
                {
                    // Matches substrings without regard to case by upper-casing both sides, so
                    // "lon" matches "London".
                    if (item.SearchName.ToUpper().Contains(txtSearch.Text.ToUpper()))
                        tempDestinations.Add(item);
                }
                LocationsList.ItemsSource = tempDestinations;
            }
        }

        private void SearchForegroundSet(bool searching)
        {
            if (!searching)
            {
                txtSearch.Text = searchwatermark;
                txtSearch.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#A3A3A3");
            }
            else
            {
                txtSearch.Text = "";
                txtSearch.Foreground = Brushes.Black;
            }
        }

        private void AnimationButton(double verticalOffset)
        {
            // An offset of 0 pushes the button 65 below its bottom edge; any scroll lifts it to 26
            // above. Both moves take half a second with quartic easing.
            if (verticalOffset == 0)
            {
                var animation = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = new Thickness(0, 0, 0, -65),
                    EasingFunction = new QuarticEase(),
                };
                btnSelected.BeginAnimation(MarginProperty, animation);
            }
            else
            {
                var animation = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromSeconds(0.5),
                    To = new Thickness(0, 0, 0, 26),
                    EasingFunction = new QuarticEase(),
                };
                btnSelected.BeginAnimation(MarginProperty, animation);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Needs at least one destination in the list. The button's target is fixed here and is
            // not updated by later searches.
            loc = (ILocation)LocationsList.Items[0];
            TopConnectedArea();
            MixpanelNotification.SendNotification("MainPanel - Locations Window");
        }

        private void backarrow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            close = false;
            mainvpnwindow.Show();
            Close();
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested, then its whole subtree, before the
        /// next sibling. The first match found that way wins, and the result is null when nothing
        /// matches.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

    }
}
