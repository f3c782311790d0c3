/*
 * Returns the runtime's OS description with surrounding whitespace trimmed.
 */
using System.Runtime.InteropServices;

namespace VpnCommonFramework.Utils
{
    public static class WindowsVersionUtil
    {
        public static string GetOperatingSystemFullName() => RuntimeInformation.OSDescription.Trim();
    }
}
