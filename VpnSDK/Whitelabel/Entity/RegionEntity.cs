using VpnSDK.Public.Interfaces;

namespace VpnSDK.Whitelabel.Entity
{
    /// <summary>
    /// One city of the server list.
    /// </summary>
    internal class RegionEntity : IRegion
    {
        public string Id { get; set; }
        public string CountryCode { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string SearchName => Country + ", " + City;
    }
}
