/*
 * An IP address string paired with its Location.
 */
namespace VpnCommonFramework.Api.WhitelabelVpn.Entities
{
    public class IpGeoEntity
    {
        public string ip { get; set; }
        public Location Location { get; set; }
    }
}
