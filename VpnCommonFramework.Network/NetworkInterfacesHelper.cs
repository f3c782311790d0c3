/*
 * Wraps interface enumeration with one retry and removes loopback adapters from a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace VpnCommonFramework.Network
{
  public class NetworkInterfacesHelper
  {
    /// <summary>
    /// On NetworkInformationException it waits 200 ms and tries once more; a second failure returns
    /// null instead of throwing, so callers must handle null.
    /// </summary>
    public static async Task<List<NetworkInterface>?> GetAllNetworkInterfaces()
    {
      List<NetworkInterface>? Interfaces = null;

      try
      {
        Interfaces = NetworkInterface.GetAllNetworkInterfaces().ToList();
      }
      catch (NetworkInformationException)
      {
        await Task.Delay(200);

        try
        {
          Interfaces = NetworkInterface.GetAllNetworkInterfaces().ToList();
        }
        catch (NetworkInformationException)
        {
          return null;
        }
      }
      return Interfaces;
    }

    /// <summary>
    /// Returns null for null input, otherwise a new list without Loopback-type interfaces, leaving
    /// the input list unchanged.
    /// </summary>
    public static List<NetworkInterface>? RemoveLoopbackInterfaces(List<NetworkInterface>? sourceInterfaces)
    {
      var loopbackInterfaces = sourceInterfaces?.Where(x=> x.NetworkInterfaceType == NetworkInterfaceType.Loopback).ToList();
      if (sourceInterfaces is null)
      {
        return null;
      }
      return sourceInterfaces.Except(loopbackInterfaces).ToList();
    }
  }
}
