/*
 * Balloon user control built from its XAML, where setMainWindow stores a VPNWindow reference in a
 * private field.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for NotifyBalloonWarning.xaml
    /// </summary>
    public partial class NotifyBalloonWarning : UserControl
    {

        private VPNWindow mainvpnwindow;
        public NotifyBalloonWarning()
        {
            InitializeComponent();
        }

        public void setMainWindow(VPNWindow main)
        {
            mainvpnwindow = main;
        }
    }
}
