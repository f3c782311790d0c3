/*
 * LZO compression settings for the comp-lzo line.
 */
using System.ComponentModel;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    /// <summary>
    /// Configure LZO Compression.
    /// See: https://community.openvpn.net/openvpn/wiki/Chapter11_EnablingCompression
    /// </summary>
    public enum OpenVpnCompLzoType
    {
        /// <summary>
        /// The builder writes the member name in lower case rather than the Description, and for
        /// every member the two give the same text.
        /// </summary>
        [Description("yes")]
        Yes,
        [Description("no")]
        No,
        [Description("adaptive")]
        Adaptive
    }
}
