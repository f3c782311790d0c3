using System.ComponentModel;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public enum X509NameVerificationType
    {
        [Description("subject")]
        Subject, // exact subject match
        [Description("name")]
        Name, // exact name match
        [Description("name-prefix")]
        NamePrefix, // prefix match 
    }
}
