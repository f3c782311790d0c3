/*
 * Defines a plain exception type that adds nothing to Exception's message and cause.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class RasInUseException : Exception {
        public RasInUseException(string message) : base(message) { }
        public RasInUseException(string message, Exception inner) : base(message, inner) { }
    }
}
