/*
 * Turns a two-letter country code into its full name from the ISO3166 package list, returning the
 * code unchanged when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace VpnCommonFramework.Api.Utils
{
    public class RegionCodeUtil
    {
        public static string Iso3166ToFullName(string isoCode)
        {
            // Only uppercase "UK" is rewritten; the lookup is case-sensitive.
            if (isoCode == "UK")
            {
                isoCode = "GB";
            }

            var result = ISO3166.Country.List.Where(x => x.TwoLetterCode == isoCode).FirstOrDefault();

            if (result is null)
            {
                return isoCode;
            }

            return result.Name;
        }
    }
}
