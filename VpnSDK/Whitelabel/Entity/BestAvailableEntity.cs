/*
 * A constant location entry with no country code, giving the same values from every instance.
 */
using VpnSDK.Public.Interfaces;

namespace VpnSDK.Whitelabel.Entity
{
    internal class BestAvailableEntity : IBestAvailable
    {
        public string Id => "bestavailable";
        public string CountryCode => null;
        public string SearchName => "Best Available";
    }
}
