/*
 * Progress of a location list refresh, ending as Refreshed or Error.
 */
namespace VpnSDK.Public.Enums
{
    public enum RefreshLocationListStatus
    {
        Refreshing,
        Refreshed,
        Error
    }
}
