/*
 * Extension helpers that find a network interface and read or change its IPv4 DNS servers on
 * Windows. SetDns and SetDhcp look for the Win32_NetworkAdapterConfiguration WMI instance whose
 * Description equals the interface's, call SetDNSServerSearchOrder on it and flush the resolver
 * cache. When no instance matches, they fall back to running netsh, one process per address.
 * GetDnsConfigurationType reads the interface's Tcpip registry key to report whether DNS servers
 * are set by hand.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VpnCommonFramework.Network.Dns
{
  public enum DnsConfigurationType
  {
    Static,
    Dynamic
  }

  public static class DnsNetworkInterfaceExtensions
  {
    /// <summary>
    /// Used only as the remote end of a connected UDP socket, so the OS picks the local address of
    /// the route toward it; connecting a UDP socket sends no datagram.
    /// </summary>
    private const string UDP_QUERY_IP = "4.4.4.4";

    /// <summary>
    /// Clears the local resolver cache so that lookups made after a server change are not answered
    /// from entries cached under the old servers; callers ignore its return code.
    /// </summary>
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern uint DnsFlushResolverCache();

    public static NetworkInterface ActiveInternetInterface
    {
      get
      {
        using UdpClient c = new(UDP_QUERY_IP, 1);
        var localAddress = ((IPEndPoint)c.Client.LocalEndPoint).Address;
        return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
        {
          if (x.OperationalStatus == OperationalStatus.Up)
          {
            if (x.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                x.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                x.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
              return x.GetIPProperties().UnicastAddresses.Count(z => z.Address.Equals(localAddress)) == 1;
            }
          }
          return false;
        });
      }
    }

    /// <summary>
    /// Matches a substring of the address text, which is uppercase hex without separators, so
    /// "A1B2" returns the first interface whose address contains it, or null if none does.
    /// </summary>
    public static NetworkInterface? GetNetworkInterfaceFromPhysicalAddress(string PhysicalAddress)
    {
      return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
      {
        return x.GetPhysicalAddress().ToString().Contains(PhysicalAddress);
      });
    }

    /// <summary>
    /// A null array is passed to WMI as a null search order, while the netsh fallback treats null
    /// like an empty list and switches the interface to DHCP.
    /// </summary>
    public static void SetDns(this NetworkInterface NetworkInterfaceInstance, IPAddress[]? DnsAddresses = null)
    {
      using ManagementClass oMClass = new (@"Win32_NetworkAdapterConfiguration");
      using ManagementObjectCollection colMObj = oMClass.GetInstances();
      bool isDone = false;
      foreach (ManagementObject objMO in colMObj)
      {
        // Adapters are paired on Description, and the loop stops at the first match whose call
        // succeeds.
        if (objMO["Description"].Equals(NetworkInterfaceInstance.Description))
        {
          try
          {
            ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
            setDNS["DNSServerSearchOrder"] = DnsAddresses?.Select(x => x.ToString()).ToArray();
            objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
            DnsFlushResolverCache();
            isDone = true;
            break;
          }
          catch (Exception ex)
          {
            // Any WMI failure reaches the caller, so the netsh fallback runs only when no adapter
            // matched.
            throw ex;
          }
        }
      }
      if (!isDone)
      {
        SetDnsOnDeprecatedDevice(NetworkInterfaceInstance, DnsAddresses);
      }
    }

    public static void SetDhcp(this NetworkInterface NetworkInterfaceInstance)
    {
      using ManagementClass oMClass = new (@"Win32_NetworkAdapterConfiguration");
      using ManagementObjectCollection colMObj = oMClass.GetInstances();
      bool isDone = false;
      foreach (ManagementObject objMO in colMObj)
      {
        if (objMO["Description"].Equals(NetworkInterfaceInstance.Description))
        {
          try
          {
            ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
            // An empty array clears the static server list, and the fallback likewise gets an
            // empty array so that netsh sets DNS to DHCP.
            setDNS["DNSServerSearchOrder"] = new string[] { };

            objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
            DnsFlushResolverCache();
            isDone = true;
            break;
          }
          catch (Exception ex)
          {
            throw ex;
          }
        }
      }
      if (!isDone)
      {
        SetDnsOnDeprecatedDevice(NetworkInterfaceInstance, Array.Empty<IPAddress>());
      }

    }
    /// <summary>
    /// A null collection becomes a null array, which the array overload then handles as its own
    /// null case.
    /// </summary>
    public static void SetDns(this NetworkInterface NetworkInterfaceInstance, IPAddressCollection DnsAddresses)
    {
      IPAddress[]? dnsAddrs = null;
      if (DnsAddresses != null)
      {
        dnsAddrs = DnsAddresses.ToArray();
      }

      SetDns(NetworkInterfaceInstance, dnsAddrs);
    }

    private static void SetDnsOnDeprecatedDevice(this NetworkInterface networkInterfaceInstance, IPAddress[]? dnsAddresses = null)
    {
      // Double quotes are removed because the name is placed inside quotes in the netsh arguments.
      string? interfaceName = networkInterfaceInstance.Name?.Replace("\"", string.Empty);
      if (dnsAddresses == null ||
          dnsAddresses.Length == 0)
      {
        using Process process = new ();
        ProcessStartInfo startInfo = new (@"netsh.exe")
        {
          Arguments = $"interface ipv4 set dns name=\"{interfaceName}\" dhcp",
          CreateNoWindow = true,
          WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
          WindowStyle = ProcessWindowStyle.Hidden
        };
        process.StartInfo = startInfo;
        process.Start();
        // Waits at most 3000 ms, and the method goes on even if netsh is still running; the exit
        // code is not read.
        process.WaitForExit(3000);
      }
      else
      {
        foreach (IPAddress dnsAddress in dnsAddresses)
        {
          using Process process = new ();
          ProcessStartInfo startInfo = new ()
          {
            FileName = @"netsh.exe",
            // The first address replaces the list; the others are added after it.
            Arguments = dnsAddress.Equals(dnsAddresses[0])
              ? $"interface ipv4 set dns name=\"{interfaceName}\" static {dnsAddress}"
              : $"interface ipv4 add dns name=\"{interfaceName}\" {dnsAddress}",
            CreateNoWindow = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
            WindowStyle = ProcessWindowStyle.Hidden
          };
          process.StartInfo = startInfo;
          process.Start();
          process.WaitForExit(3000);
        }
      }
    }

    public static DnsConfigurationType GetDnsConfigurationType(this NetworkInterface NetworkInterfaceInstance)
    {
      // The key is opened read-only under the interface Id, and a missing key is reported as
      // Dynamic.
      RegistryKey? key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{NetworkInterfaceInstance.Id}", false);
      if (key != null)
      {
        if (!string.IsNullOrEmpty(key.GetValue("NameServer")?.ToString()))
        {
          return DnsConfigurationType.Static;
        }
        return DnsConfigurationType.Dynamic;
      }
      return DnsConfigurationType.Dynamic;
    }
  }
}
