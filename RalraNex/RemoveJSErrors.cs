/*
 * Extension that reaches the WPF WebBrowser's private _axIWebBrowser2 COM object by reflection and
 * sets its Silent property to hide, returning quietly when the field or object is absent.
 */
using System.Reflection;
using System.Windows.Controls;

namespace RalraNex
{
    public static class RemoveJSErrors
    {
        public static void SuppressScriptErrors(this WebBrowser webBrowser, bool hide)
        {
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(webBrowser);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
        }
    }
}
