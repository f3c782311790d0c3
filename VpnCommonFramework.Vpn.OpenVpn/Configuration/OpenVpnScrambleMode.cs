/*
 * Packet scramble modes; the builder writes a scramble line for every mode except None.
 */
using System.ComponentModel;

namespace VpnCommonFramework.Vpn.OpenVpn.Configuration
{
    public enum OpenVpnScrambleMode
    {
        None = 0,
        [Description("xormask")]
        XorMask = 1,
        [Description("xorptrpos")]
        XorPtrPos = 2,
        [Description("reverse")]
        Reverse = 3,
        [Description("obfuscate")]
        Obfuscate = 4
    }
}
