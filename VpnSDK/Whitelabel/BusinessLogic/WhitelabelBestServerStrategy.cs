using System.Collections.Generic;
using System.Linq;
using VpnCommonFramework;
using VpnCommonFramework.Vpn;

namespace VpnSDK.Whitelabel.BusinessLogic
{
    /// <summary>
    /// The SDK's server choice: of the cities with a server fitting the options and not full, the least loaded fitting server.
    /// </summary>
    internal class WhitelabelBestServerStrategy : BestServerStrategy<CityArea>
    {
        /// <summary>
        /// A city whose servers average this load (Capacity, in percent) is full.
        /// </summary>
        private const int MaxAllowedLoad = 100;

        private readonly ServerOptions _options;

        internal WhitelabelBestServerStrategy(ServerOptions options) => _options = options;

        public override Server GetBestServer(IArea<CityArea> data) => GetBestServer(new List<IArea<CityArea>> { data });

        public override Server GetBestServer(List<IArea<CityArea>> data)
        {
            List<City> cities = FilterCitiesByLoad(FilterCitiesByProtocolOptions(data.Select(a => new City { Servers = a.Servers }).ToList(), _options), MaxAllowedLoad);

            return FilterServersByProtocolOptions(cities.SelectMany(c => c.Servers).ToList(), _options).OrderBy(s => s.Capacity).ThenBy(s => s.Ping).FirstOrDefault();
        }
    }

    /// <summary>
    /// A city as an area of the strategy.
    /// </summary>
    internal class CityArea : IArea<CityArea>
    {
        private readonly City _city;

        internal CityArea(City city) => _city = city;

        public List<Server> Servers => _city.Servers;
    }
}
