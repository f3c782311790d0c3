/*
 * Picks the first network adapter, in system enumeration order, that is up and is not a loopback
 * or tunnel adapter or named or described as virtual. Returns null when the system reports no
 * network or when no adapter qualifies.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace RalraNex
{
    static class Utils
    {
        
        public static NetworkInterface getNetworkInterface()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The "virtual" checks ignore case and match anywhere in the name or the
                // description.
                if (nic.OperationalStatus == OperationalStatus.Up
                  && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                  && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                  && nic.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                  && nic.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                  && !nic.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                {
                    return nic;
                }
            }
            return null;
        }

    } //Utils
}
