using VpnSDK.Public.Interfaces;

namespace VpnSDK.Whitelabel.Entity
{
    /// <summary>
    /// A whole country of the server list.
    /// </summary>
    internal class CountryEntity : ILocation
    {
        public string Id { get; set; }
        public string CountryCode { get; set; }
        public string SearchName { get; set; }
    }
}
