/*
 * A header name with its value, both null until set.
 */
namespace VpnCommonFramework.Common
{
    public class ApiHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
