using System;
using System.Collections.Generic;
using System.Linq;

namespace VpnCommonFramework.Vpn {
    /// <summary>
    /// Subclasses choose the best server; the filter helpers below are shared and keep the input
    /// order.
    /// </summary>
    public abstract class BestServerStrategy<T> where T : IArea<T> {
        /// <summary>
        ///     Gets the best server from a network, continent, country, city or ping region.
        /// </summary>
        /// <param name="data">The area where best server should be searched.</param>
        /// <returns>The best server.</returns>
        public abstract Server GetBestServer(IArea<T> data);

        /// <summary>
        ///     Gets the best server a network, continent, country, city or ping region list.
        /// </summary>
        /// <param name="data">The list of areas where best server should be search.</param>
        /// <returns>The best server.</returns>
        public abstract Server GetBestServer(List<IArea<T>> data);

        /// <summary>
        ///     Given a list of cities, keep only those where we can find servers with the specified protocol options.
        /// </summary>
        /// <param name="cities">The cities.</param>
        /// <param name="serverOptions">The requested server options.</param>
        public List<City> FilterCitiesByProtocolOptions(List<City> cities, ServerOptions serverOptions) {
            // With no option set, the input list itself is returned, not a copy.
            var filteredCities = cities;

            if (serverOptions.Cipher != null) {
                // Each option is checked on its own, so a city passes if some server matches each
                // option, even when no single server matches all of them.
                filteredCities = filteredCities.Where(c => c.Servers.Any(x => x.Cipher != null && x.Cipher.Equals(serverOptions.Cipher)))
                                               .ToList();
            }

            if (serverOptions.ConnectionType != null) {
                filteredCities = filteredCities.Where(c => c.Servers.Any(x => x.ConnectionType == serverOptions.ConnectionType)).ToList();
            }

            if (serverOptions.Port != null) {
                filteredCities = filteredCities.Where(c => c.Servers.Any(x => x.Port == serverOptions.Port.Value)).ToList();
            }

            if (serverOptions.ProtocolType != null) {
                filteredCities = filteredCities.Where(c => c.Servers.Any(x => x.ProtocolType == serverOptions.ProtocolType)).ToList();
            }

            // Scramble is nullable; null and false both skip this filter. A scramble server also
            // needs a non-empty preshared key.
            if (serverOptions.Scramble == true) {
                filteredCities = filteredCities.Where(c => c.Servers.Any(x => x.ConnectionType == ConnectionType.OpenVpnTcpScramble &&
                                                                              !string.IsNullOrEmpty(x.PresharedKey)))
                                               .ToList();
            }

            return filteredCities;
        }

        /// <summary>
        /// Given a list of cities, keep only the ones with load under the specified maximum allowed load.
        /// </summary>
        /// <param name="cities">The cities.</param>
        /// <param name="maxAllowedLoad">The maximum allowed load.</param>
        public List<City> FilterCitiesByLoad(List<City> cities, int maxAllowedLoad) {
            // Average must be strictly below the limit: capacities 40 and 70 average 55, so the
            // city is kept at 60 and dropped at 55.
            return cities.Where(c => c.Servers.Average(x => x.Capacity) < maxAllowedLoad).ToList();
        }

        /// <summary>
        ///     Given a list of servers, keep only those where we can find servers with the specified protocol options.
        /// </summary>
        /// <param name="servers">The servers.</param>
        /// <param name="serverOptions">The requested server options.</param>
        public List<Server> FilterServersByProtocolOptions(List<Server> servers, ServerOptions serverOptions) {
            // Filters stay lazy and run once at ToList, so this always returns a new list and
            // every option must match the same server.
            var filtered = servers as IEnumerable<Server>;

            if (serverOptions.Cipher != null) {
                filtered = filtered.Where(x => x.Cipher != null && x.Cipher.Equals(serverOptions.Cipher));
            }

            if (serverOptions.ConnectionType != null) {
                filtered = filtered.Where(x => x.ConnectionType == serverOptions.ConnectionType);
            }

            if (serverOptions.Port != null) {
                filtered = filtered.Where(x => x.Port == serverOptions.Port.Value);
            }

            if (serverOptions.ProtocolType != null) {
                filtered = filtered.Where(x => x.ProtocolType == serverOptions.ProtocolType);
            }

            if (serverOptions.Scramble == true) {
                filtered = filtered.Where(x => x.ConnectionType == ConnectionType.OpenVpnTcpScramble && !string.IsNullOrEmpty(x.PresharedKey));
            }

            return filtered.ToList();
        }
    }
}
