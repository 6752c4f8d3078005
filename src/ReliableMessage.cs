using System;
using System.Globalization;
using System.Text;

namespace brirelio.DataTransfer
{
    /// <summary>
    /// The 8-byte Id as BitConverter writes it, the time as UTF-8 text in TIME_TEMPLATE, then the
    /// UTF-8 text. The receipt is the same header.
    /// </summary>
    public class ReliableMessage : IMessage
    {
        public const string TIME_TEMPLATE = "yyyyMMddHHmmssfff";

        private static readonly int _HEADER_LENGTH = sizeof(long) + TIME_TEMPLATE.Length;

        private ReliableMessage(long id, DateTime time, string rawString)
        {
            Id = id;
            Time = time;
            RawString = rawString;
        }

        public long Id { get; }
        public DateTime Time { get; }
        public string RawString { get; }

        /// <summary>
        /// The zero padding after the datagram is not part of the text.
        /// </summary>
        public static ReliableMessage Decode(byte[] bytes)
        {
            if (bytes.Length < _HEADER_LENGTH)
            {
                throw new DecodeException($"消息长度 {bytes.Length} 小于报头长度 {_HEADER_LENGTH}");
            }

            string timeStr = Encoding.UTF8.GetString(bytes, sizeof(long), TIME_TEMPLATE.Length);
            if (!DateTime.TryParseExact(timeStr, TIME_TEMPLATE, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
            {
                throw new DecodeException("时间格式错误");
            }

            string rawString = Encoding.UTF8.GetString(bytes, _HEADER_LENGTH, bytes.Length - _HEADER_LENGTH).TrimEnd('\0');
            return new ReliableMessage(BitConverter.ToInt64(bytes, 0), time, rawString);
        }
    }
}
