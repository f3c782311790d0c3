/*
 * Defines an exception type deriving directly from Exception, carrying only a message and inner
 * cause.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class VpnTimeoutException : Exception
    {
        public VpnTimeoutException(string message) : base(message) { }
        public VpnTimeoutException(string message, Exception inner) : base(message, inner) { }
    }
}
