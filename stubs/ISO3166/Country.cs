// Stand-in for the ISO3166 package (not served): the country list, built from .NET's own region data.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ISO3166
{
    public class Country
    {
        public string Name { get; private set; }
        public string TwoLetterCode { get; private set; }

        /// <summary>
        /// Only regions with a .NET specific culture appear, unlike the package's full ISO table.
        /// </summary>
        public static readonly List<Country> List = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(c => { try { return new RegionInfo(c.Name); } catch (System.ArgumentException) { return null; } })
            .Where(r => r != null && r.TwoLetterISORegionName.Length == 2 && char.IsLetter(r.TwoLetterISORegionName[0]))
            .GroupBy(r => r.TwoLetterISORegionName)
            .Select(g => new Country { TwoLetterCode = g.Key, Name = g.First().EnglishName })
            .OrderBy(c => c.TwoLetterCode)
            .ToList();
    }
}
