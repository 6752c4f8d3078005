/*
 * A one-way UDP receiver: each datagram becomes a SimpleMessage built from the raw buffer, with no
 * receipt and no duplicate check because neither enqueue hook is overridden; keep-alive is on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using brirelio.Next.Log;
using brirelio.Next.Net.Socket;
using brirelio.Next.Threading.Tasks;

namespace brirelio.DataTransfer.Server
{
    /// <summary>
    /// 支持简单传输. 使用的是UDP协议. Client向Server单向发送数据. 
    /// </summary>
    public class SimpleDataReceiver : DataReceiver<SimpleMessage>, IDataReceiver
    {
        #region 构造


        /// <summary>
        /// The string form parses the address with IPAddress.Parse, which throws on text that is
        /// not an address.
        /// </summary>
        public SimpleDataReceiver(string localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor = null,
            ILogger logger = null)
            : this(IPAddress.Parse(localAddr), localPort, dataProcessor, dataReprocessor, logger) { }

        public SimpleDataReceiver(IPAddress localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor = null,
            ILogger logger = null)
            : this(new IPEndPoint(localAddr, localPort), dataProcessor, dataReprocessor, logger) { }

        public SimpleDataReceiver(int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor = null,
            ILogger logger = null)
            : this(new IPEndPoint(IPAddress.Any, localPort), dataProcessor, dataReprocessor, logger) { }

        /// <summary>
        /// The reprocessor defaults to null, and in that case a message that fails DataProcessor is
        /// taken from the failed queue once and then dropped by the base handler, with no retry.
        /// </summary>
        public SimpleDataReceiver(IPEndPoint localEndPoint,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor = null,
            ILogger logger = null)
            : base(localEndPoint, (b => new SimpleMessage(b)),
                  dataProcessor, dataReprocessor, logger, "简单接收器", true)
        {
        }

        #endregion
    }
}
