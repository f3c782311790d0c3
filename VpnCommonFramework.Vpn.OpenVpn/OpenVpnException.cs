/*
 * Defines two VpnException subclasses so callers can catch these OpenVpn failures apart from other
 * VpnException errors.
 */
using System;

namespace VpnCommonFramework.Vpn.OpenVpn
{
    public class OpenVpnDiedException : VpnException
    {
        public OpenVpnDiedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as the inner exception, passed through to the VpnException
        /// base.
        /// </summary>
        public OpenVpnDiedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
    public class OpenVpnSignalException : VpnException
    {
        public OpenVpnSignalException(string message) : base(message)
        {
        }

        public OpenVpnSignalException(string message, Exception inner) : base(message, inner)
        {
        }
    }

}
