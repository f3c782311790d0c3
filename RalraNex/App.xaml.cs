using System.Windows;

namespace RalraNex
{
    /// <summary>
    /// Starts on the splash, the app's main window: closing it ends the app, while the windows it opens
    /// only hide it.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }
    }
}
