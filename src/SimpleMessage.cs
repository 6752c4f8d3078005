using System;
using System.Text;
using System.Threading;

namespace brirelio.DataTransfer
{
    /// <summary>
    /// One-way message without header: the whole datagram is the UTF-8 text.
    /// </summary>
    public class SimpleMessage : IMessage
    {
        private static long _lastId;

        /// <summary>
        /// The zero padding after the datagram is not part of the text.
        /// </summary>
        public SimpleMessage(byte[] bytes)
        {
            Id = Interlocked.Increment(ref _lastId);
            Time = DateTime.Now;
            RawString = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }

        public long Id { get; }
        public DateTime Time { get; }
        public string RawString { get; }
    }
}
