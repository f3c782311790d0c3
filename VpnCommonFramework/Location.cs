/*
 * A place by city, country and code, with longitude and latitude as doubles.
 */
namespace VpnCommonFramework
{
    public class Location
    {
        public string City { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
    }
}
