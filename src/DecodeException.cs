using System;

namespace brirelio.DataTransfer
{
    /// <summary>
    /// A datagram that does not hold a valid message.
    /// </summary>
    public class DecodeException : Exception
    {
        public DecodeException(string message) : base(message) { }
    }
}
