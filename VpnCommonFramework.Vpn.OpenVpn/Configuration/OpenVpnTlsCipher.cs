/*
 * TLS cipher suites; the builder joins the chosen ones with colons on the tls-cipher line.
 */
using System.ComponentModel;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public enum OpenVpnTlsCipher
    {
        /// <summary>
        /// The builder's default list holds all three members in this order.
        /// </summary>
        [Description("TLS-DHE-RSA-WITH-AES-256-CBC-SHA")]
        TlsDheRsaWithAes256CbcSha,
        [Description("TLS-DHE-DSS-WITH-AES-256-CBC-SHA")]
        TlsDheDssWithAes256CbcSha,
        [Description("TLS-RSA-WITH-AES-256-CBC-SHA")]
        TlsRsaWithAes256CbcSha
    }
}
