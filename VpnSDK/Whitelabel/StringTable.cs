using System.Globalization;

namespace VpnSDK.Whitelabel
{
    /// <summary>
    /// The SDK's texts are kept out of this build: Get(n) hands back an opaque token (the digits of n), never a text.
    /// </summary>
    internal static class StringTable
    {
        internal static string Get(int n) => n.ToString(CultureInfo.InvariantCulture);
    }
}
