/*
 * A named city; Servers starts as an empty list.
 */
using System.Collections.Generic;

namespace VpnCommonFramework
{
    public class City
    {
        public string Name { get; set; }
        public List<Server> Servers { get; set; } = new List<Server>();
    }
}
