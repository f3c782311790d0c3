// Stand-in for Hardcodet's TaskbarIcon (package not served): hands on to the served H.NotifyIcon.Wpf TaskbarIcon.
namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// A tray icon made in code. H.NotifyIcon puts its icon in the tray when the control is loaded into a
    /// visual tree; one made in code never is, so it is put there at once (without Efficiency Mode, which
    /// would mark the app as running hidden). Icon, ContextMenu, Visibility, the tray events,
    /// ShowCustomBalloon, CloseBalloon and Dispose are H.NotifyIcon's own.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }
    }
}
