namespace VpnSDK.Public.Interfaces
{
    /// <summary>
    /// The location whose Id is "bestavailable": the SDK picks the server among all regions.
    /// </summary>
    public interface IBestAvailable : ILocation
    {
    }
}
