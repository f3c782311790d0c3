/*
 * GetServer looks a location up by Id in the last server list.
 */
namespace VpnSDK.Public.Interfaces
{
    public interface ILocation
    {
        string Id { get; }
        string CountryCode { get; }
        string SearchName { get; }
    }
}
