/*
 * One VPN server: how to reach it (address, hostname, port, protocol), how to connect (cipher,
 * preshared key, connection type), and its capacity, ping, location and a maintenance time that is
 * null when unset.
 */
using System;
using System.Net;

namespace VpnCommonFramework
{
    public class Server
    {
        public IPAddress IPAddress { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
        public string Cipher { get; set; }
        public string PresharedKey { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public int Capacity { get; set; }
        public int Ping { get; set; }
        public DateTime? ScheduledMaintenance { get; set; }
        public Location Location { get; set; }
    }
}
