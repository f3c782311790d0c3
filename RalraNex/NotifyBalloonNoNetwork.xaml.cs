/*
 * User control code-behind; the constructor does nothing beyond building the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for NotifyBalloonNoNetwork.xaml
    /// </summary>
    public partial class NotifyBalloonNoNetwork : UserControl
    {
        public NotifyBalloonNoNetwork()
        {
            InitializeComponent();
        }
    }
}
