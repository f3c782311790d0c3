/*
 * Exposes only the login name; WhitelabelUser adds tokens and VPN credentials.
 */
namespace VpnSDK.Public.Interfaces
{
    public interface IUser
    {
        string Username { get; }
    }
}
