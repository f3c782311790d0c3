using System.ComponentModel;

namespace VpnSDK.Public.Enums
{
    /// <summary>
    /// The data cipher a server must use; Default leaves the choice to the server list.
    /// The description is the cipher name the API gives its servers.
    /// </summary>
    public enum OpenVpnCipherType
    {
        Default,
        [Description("AES-128-CBC")]
        Aes128Cbc,
        [Description("AES-256-CBC")]
        Aes256Cbc,
        [Description("AES-256-GCM")]
        Aes256Gcm
    }
}
