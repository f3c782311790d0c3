/*
 * Defines a plain exception type carrying a message and optional inner cause.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class VpnException : Exception {
        public VpnException(string message) : base(message) { }
        public VpnException(string message, Exception inner) : base(message, inner) { }
    }
}
