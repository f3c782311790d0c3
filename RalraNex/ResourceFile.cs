using System;
using System.Drawing;
using System.Windows;

namespace RalraNex
{
    /// <summary>
    /// The tray icons, from the Assets resources: regular (no tunnel), connected, warning (reconnecting),
    /// nonetwork and error.
    /// </summary>
    public static class ResourceFile
    {
        public static Icon icontray_regular { get; } = Load("icontray_regular");
        public static Icon icontray_connected { get; } = Load("icontray_connected");
        public static Icon icontray_warning { get; } = Load("icontray_warning");
        public static Icon icontray_nonetwork { get; } = Load("icontray_nonetwork");
        public static Icon icontray_error { get; } = Load("icontray_error");

        static Icon Load(string name)
        {
            return new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Assets/" + name + ".ico")).Stream);
        }
    }
}
