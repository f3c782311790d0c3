/*
 * A country with its code and cities; Cities starts as an empty list.
 */
using System.Collections.Generic;

namespace VpnCommonFramework
{
    public class Country
    {
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public List<City> Cities { get; set; } = new List<City>();
    }
}
