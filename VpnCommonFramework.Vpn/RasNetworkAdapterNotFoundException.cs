/*
 * Defines an exception type whose two constructors simply forward a message and optional inner
 * exception.
 */
using System;

namespace VpnCommonFramework.Vpn
{
    public class RasNetworkAdapterNotFoundException : Exception {
        public RasNetworkAdapterNotFoundException(string message) : base(message) { }
        public RasNetworkAdapterNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
}
