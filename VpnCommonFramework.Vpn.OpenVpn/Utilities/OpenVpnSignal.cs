/*
 * String constants for OpenVPN signal reason texts; each constant's name differs from the text it
 * holds.
 */
namespace VpnCommonFramework.Vpn.OpenVpn.Utilities
{
    /// <summary>
    /// Based on https://github.com/openvpn/openvpn/blob/master/src/openvpn/sig.h
    /// </summary>
    public static class OpenVpnSignal
    {
		public const string AUTH_FAILURE = "auth-failure";
		/// <summary>
		/// Compare against the text ping-restart, not the constant's name.
		/// </summary>
		public const string CONNECTION_TIMEOUT = "ping-restart";
		public const string CONNECTION_DEAD = "ping-exit";
		public const string TLS_ERROR = "tls-error";
    }
}
