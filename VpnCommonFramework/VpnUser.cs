using System;

namespace VpnCommonFramework
{
    /// <summary>
    /// Credentials the VPN server itself checks (OpenVPN auth-user-pass, IKEv2), apart from the API login.
    /// </summary>
    public class VpnUser
    {
        public String Username { get; set; }
        public String Password { get; set; }
    }
}
