/*
 * Defines a plain exception type whose constructors pass message and inner exception to Exception.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class OpenVpnNotFoundException : Exception {
        public OpenVpnNotFoundException(string message) : base(message) { }
        public OpenVpnNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
}
