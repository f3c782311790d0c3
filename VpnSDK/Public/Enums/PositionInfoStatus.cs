/*
 * Status carried by PositionInfoEventArgs, from not authenticated to updated.
 */
namespace VpnSDK.Public.Enums
{
    public enum PositionInfoStatus
    {
        NotAuthenticated,
        Updating,
        Updated
    }
}
