using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;

namespace RalraNex
{
    /// <summary>
    /// The splash. Sign in and Sign up open their forms and hide it; the forms, the subscription message
    /// and the VPN window show it again (on a cancelled sign-in or a sign-out) through ishidden, the tray
    /// icon and Show. The VPN window, with a tray icon of its own, hides this one's icon.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True while another window has taken the splash's place; a left click on the tray icon then
        /// leaves it hidden.
        /// </summary>
        public bool ishidden;
        public TaskbarIcon taskbaricon = new TaskbarIcon();

        public MainWindow()
        {
            InitializeComponent();
            taskbaricon.Icon = ResourceFile.icontray_regular;
            taskbaricon.TrayLeftMouseDown += Taskbaricon_TrayLeftMouseDown;
        }

        private void Taskbaricon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            if (!ishidden)
            {
                Show();
                Activate();
            }
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            Signin_form signin = new Signin_form();
            signin.setSplashWindow(this);
            OpenForm(signin);
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            Signup_form signup = new Signup_form();
            signup.setSplashWindow(this);
            OpenForm(signup);
        }

        private void OpenForm(Window form)
        {
            ishidden = true;
            form.Show();
            Hide();
        }
    }
}
