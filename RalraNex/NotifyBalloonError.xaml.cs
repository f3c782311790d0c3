using System.Windows;
using System.Windows.Controls;

namespace RalraNex
{
    /// <summary>
    /// Interaction logic for NotifyBalloonError.xaml
    /// </summary>
    public partial class NotifyBalloonError : UserControl
    {
        /// <summary>
        /// Layout only. The named image and text blocks hold the balloon's icon and title.
        /// </summary>
        public NotifyBalloonError()
        {
            InitializeComponent();
        }
    }
}
