/*
 * Defines an exception type with no extra state; both constructors forward their arguments
 * unchanged to Exception.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class OpenVpnReconnectStringReceivedException : Exception {
        public OpenVpnReconnectStringReceivedException(string message) : base(message) { }
        public OpenVpnReconnectStringReceivedException(string message, Exception inner) : base(message, inner) { }
    }
}
