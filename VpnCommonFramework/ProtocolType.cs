/*
 * Transport protocol; the lowercase Description is what ToVpnParameterValue yields for a
 * configuration file.
 */
using System.ComponentModel;

namespace VpnCommonFramework
{
    public enum ProtocolType
    {
        [Description("udp")]
        Udp,
        [Description("tcp")]
        Tcp
    }
}
