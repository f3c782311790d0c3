/*
 * Defines an exception type that carries only a message and an optional inner cause.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class OpenVpnCantExecuteException : Exception {
        public OpenVpnCantExecuteException(string message) : base(message) { }
        public OpenVpnCantExecuteException(string message, Exception inner) : base(message, inner) { }
    }
}
