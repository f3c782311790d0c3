using System;

namespace VpnCommonFramework.Vpn
{
    /// <summary>
    /// The VPN server refused the user's VPN credentials.
    /// </summary>
    public class VpnAuthenticationException : VpnException
    {
        public VpnAuthenticationException(string message) : base(message) { }
        public VpnAuthenticationException(string message, Exception inner) : base(message, inner) { }
    }
}
