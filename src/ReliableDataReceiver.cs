/*
 * A reliable UDP receiver. Messages are decoded with ReliableMessage.Decode, a sender's resend is
 * recognised by its id and not queued twice, and every message, new or repeated, is answered with
 * a receipt to its sender. Keep-alive is always on. The duplicate check and the receipt run in the
 * base class's before- and after-enqueue hooks, which are called only from the receive loop.
 */
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Net.Socket;
using brirelio.Next.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace brirelio.DataTransfer.Server
{
    /// <summary>
    /// 支持可靠传输. 使用的是UDP协议. 双向/请求-响应/数据传输流程如下:
    /// C - 客户端/传感器; S - 服务器/中间件.
    /// 	C           S
    /// 	|-- 报文4 -->|
    /// 	|<-- 回执4 --|
    /// </summary>
    public sealed class ReliableDataReceiver : DataReceiver<ReliableMessage>, IDataReceiver
    {
        #region 构造


        public ReliableDataReceiver(string localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor,
            ILogger logger = null)
            : this(IPAddress.Parse(localAddr), localPort, dataProcessor, dataReprocessor, logger) { }

        public ReliableDataReceiver(IPAddress localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor,
            ILogger logger = null)
            : this(new IPEndPoint(localAddr, localPort), dataProcessor, dataReprocessor, logger) { }

        public ReliableDataReceiver(int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor,
            ILogger logger = null)
            : this(new IPEndPoint(IPAddress.Any, localPort), dataProcessor, dataReprocessor, logger) { }

        public ReliableDataReceiver(IPEndPoint localEndPoint,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor,
            ILogger logger = null)
            : base(localEndPoint, (b => ReliableMessage.Decode(b)), dataProcessor, dataReprocessor, logger, "可靠接收器", true)
        {
        }

        #endregion

        /// <summary>
        ///  最小的缓存空间.
        /// </summary>
        private const int _MIN_CACHE_SIZE = 10;

        /// <summary>
        /// Holds recent ids in arrival order and is trimmed to _MIN_CACHE_SIZE after each new id,
        /// so only the last ten ids are recognised as repeats.
        /// </summary>
        private readonly ConcurrentQueue<long> _cache = new ConcurrentQueue<long>();

        /// <summary>
        /// 入队前检测: 重复性!
        /// </summary>
        /// <param name="senderRemote"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected override bool invoke_before_messageEnqueue(EndPoint senderRemote, ReliableMessage msg)
        {
            // A linear search over at most ten ids.
            bool newOne = !_cache.Contains(msg.Id);

            if (newOne)
            {
                _cache.Enqueue(msg.Id);
                // Example: with ids 1 to 10 cached, id 11 raises the count to 11 and id 1 is
                // dropped; a later resend of id 1 is then treated as new, queued and processed
                // again.
                clearOldCacheIfNeeded();
            }
            else
            {
                /// 重复的话忽略!
                /// 既然客户端已经发出发送请求, 并收到过回复, 为何还要发送?
                /// 因为第一次发送成功, 回复时却失败.
                /// 这才会开始重发请求.

                sendInvoice(senderRemote, msg);
                log($"收到重复数据: Id {msg.Id}, {msg.Time:yyyy-MM-dd HH-mm-ss}. 已发送回执, 已丢弃!");
            }


            // False keeps the duplicate out of the queue and skips the after hook, so its receipt
            // is the one sent above.
            return newOne;
        }

        /// <summary>
        /// 入队后发送回执
        /// </summary>
        /// <param name="senderRemote"></param>
        /// <param name="msg"></param>
        protected override void invoke_after_messageEnqueue(EndPoint senderRemote, ReliableMessage msg)
            => sendInvoice(senderRemote, msg);

        private void sendInvoice(EndPoint senderRemote, ReliableMessage msg)
        {
            /// 最后发送回执
            byte[]? invoice = BitConverter.GetBytes(msg.Id);
            // The receipt is the id's bytes from BitConverter, in machine byte order, followed by
            // the UTF-8 time text in ReliableMessage.TIME_TEMPLATE format, and it is sent back to
            // the endpoint the message came from.
            string timeStr = msg.Time.ToString(ReliableMessage.TIME_TEMPLATE);
            byte[]? timeBytes = Encoding.UTF8.GetBytes(timeStr);

            // With no socket, no receipt is sent and nothing is logged.
            if (_socket is not null)
            {
                _socket.SendTo(invoice.Combine(timeBytes), SocketFlags.None, senderRemote);
                log($"已发送回执: Id {msg.Id}, {msg.Time:yyyy-MM-dd HH-mm-ss}", true);
            }
        }

        private void clearOldCacheIfNeeded()
        {
            while (_cache.Count > _MIN_CACHE_SIZE)
            {
                _cache.TryDequeue(out _);
            }
        }


    }
}
