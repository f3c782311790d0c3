namespace VpnSDK.Public.Interfaces
{
    /// <summary>
    /// A city of a country holding VPN servers.
    /// </summary>
    public interface IRegion : ILocation
    {
        string Country { get; }
        string City { get; }
    }
}
