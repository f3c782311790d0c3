using System.Windows;

namespace RalraNex
{
    /// <summary>
    /// The SDK's error dialog: the caller fills ErrorContent and shows it with ShowDialog.
    /// </summary>
    public partial class Wlvpn_Error : Window
    {
        /// <summary>
        /// Centred on the VPN window once that has been shown: a login error can arrive before it is.
        /// </summary>
        public Wlvpn_Error(VPNWindow vpnwindow)
        {
            InitializeComponent();
            if (vpnwindow != null && vpnwindow.IsLoaded)
                Owner = vpnwindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
