namespace VpnSDK.Public.Interfaces
{
    /// <summary>
    /// A connection dialled through Windows RAS (IKEv2).
    /// </summary>
    public interface IRasConnectionConfiguration : IConnectionConfiguration
    {
    }
}
