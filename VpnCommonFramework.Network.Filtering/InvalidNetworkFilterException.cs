/*
 * Exception for filter construction failures. GetResult uses the message-and-inner constructor,
 * which keeps the validation message and the original exception.
 */
using System;

namespace VpnCommonFramework.Network.Filtering
{
    public class InvalidNetworkFilterException : Exception
    {
        public InvalidNetworkFilterException()
        {
            
        }

        public InvalidNetworkFilterException(string message, Exception e) 
            : base(message, e)
        {

        }

        public InvalidNetworkFilterException(Exception e)
            : base(string.Empty, e)
        {

        }
    }
}
