/*
 * Holds one account's credentials, email, account type and expiry, its access and refresh tokens
 * with their expiry times, and a linked VpnUser; OAuthTokenRefreshedEventArgs reads its token
 * fields.
 */
using System;

namespace VpnCommonFramework
{
    public class ApiUser
    {
        public String Username { get; set; }
        public String Password { get; set; }
        public String EmailAddress { get; set; }
        public DateTime AccountExpiration { get; set; }
        public AccountType AccountType { get; set; }
        public String AccessToken { get; set; }
        public String RefreshToken { get; set; }
        public DateTime AccessTokenExpiration { get; set; }
        public DateTime RefreshTokenExpiration { get; set; }

        public VpnUser VpnUser { get; set; }
    }
}
