using System;
using System.Net;
using VpnSDK.Public.Enums;

namespace VpnSDK.Public.Entities
{
    /// <summary>
    /// The user's position: the public address and where it is located.
    /// </summary>
    public class PositionInfoEventArgs : EventArgs
    {
        public PositionInfoStatus Status { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public IPAddress IPAddress { get; set; }
    }
}
