/*
 * Defines an exception type deriving directly from Exception, adding no fields beyond message and
 * inner cause.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class OpenVpnManagementInterfaceException : Exception {
        public OpenVpnManagementInterfaceException(string message) : base(message) { }
        public OpenVpnManagementInterfaceException(string message, Exception inner) : base(message, inner) { }
    }
}
