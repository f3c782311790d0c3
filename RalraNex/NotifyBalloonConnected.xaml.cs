/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for NotifyBalloonConnected.xaml
    /// </summary>
    public partial class NotifyBalloonConnected : UserControl
    {
        public NotifyBalloonConnected()
        {
            InitializeComponent();
        }
    }
}
