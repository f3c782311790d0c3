using VpnCommonFramework;
using VpnSDK.Public.Interfaces;

namespace VpnSDK.Whitelabel.Entity
{
    /// <summary>
    /// The logged-in user: the API's tokens and account, and the VPN credentials (VpnUser).
    /// </summary>
    internal class WhitelabelUser : ApiUser, IUser
    {
        internal string GetAccessToken() => AccessToken;

        internal void SetAccessToken(string accessToken) => AccessToken = accessToken;

        internal string GetRefreshToken() => RefreshToken;

        internal void SetRefreshToken(string refreshToken) => RefreshToken = refreshToken;
    }
}
