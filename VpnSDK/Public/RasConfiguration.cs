namespace VpnSDK.Public
{
    /// <summary>
    /// The Windows RAS device IKEv2 connections are dialled through.
    /// </summary>
    public class RasConfiguration
    {
        public string RasDeviceDescription { get; set; }
    }
}
