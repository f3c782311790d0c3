/*
 * An immutable report of one location-list refresh: its status, plus an exception that defaults to
 * null.
 */
using System;
using VpnSDK.Public.Enums;

namespace VpnSDK.Public.Messages
{
    public class RefreshLocationListMessage
    {
        public RefreshLocationListMessage(RefreshLocationListStatus status, Exception exception = null)
        {
            Status = status;
            Exception = exception;
        }

        public RefreshLocationListStatus Status { get; }
        public Exception Exception { get; }
    }
}
