// Stand-in for tapinstall.exe (the TAP-Windows driver installer): `install <inf> <hwid>` (the inf is not read) creates a TAP interface named <hwid>
// on this machine with `ip tuntap add mode tap name <hwid>` (needs root) and exits with ip's exit code.
using System;
using System.Diagnostics;

namespace TapInstallerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "install")
            {
                Console.WriteLine("usage: tapinstall install <inf> <hwid>");
                return 2;
            }

            using Process ip = Process.Start(new ProcessStartInfo("ip", $"tuntap add mode tap name {args[2]}") { UseShellExecute = false });
            ip.WaitForExit();
            Console.WriteLine(ip.ExitCode == 0 ? "Drivers installed successfully." : "tapinstall failed: " + ip.ExitCode);
            return ip.ExitCode;
        }
    }
}
