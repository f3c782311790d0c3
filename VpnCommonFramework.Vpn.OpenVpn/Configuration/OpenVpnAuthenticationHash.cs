/*
 * Hash choices for the OpenVPN auth line; the builder writes the chosen one and defaults to
 * Sha256.
 */
using System.ComponentModel;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public enum OpenVpnAuthenticationHash
    {
        /// <summary>
        /// Numbering starts at 1, so a default(OpenVpnAuthenticationHash) of 0 names no member.
        /// </summary>
        [Description("none")]
        None = 1,
        [Description("SHA1")]
        Sha1 = 2,
        [Description("SHA256")]
        Sha256 = 3
    }
}
