/*
 * Reliable variant of the channel receiver. Datagrams are decoded with ReliableMessage.Decode, and
 * each one is answered with a receipt to its sender right after it is queued. A TCP listener on
 * the same endpoint accepts connections and closes them at once as a keep-alive check, and it is
 * started and stopped through the base class's start and stop hooks.
 */
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Net.Socket;
using brirelio.Next.Threading.Tasks;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace brirelio.DataTransfer.Server
{
    /// <summary>
    /// 支持可靠传输. 使用的是UDP协议. 双向/请求-响应/数据传输流程如下:
    /// C - 客户端/采集器; S - 服务器/接收器.
    /// 	C           S
    /// 	|-- 报文4 -->|
    /// 	|<-- 回执4 --|
    /// </summary>
    public sealed class ChannelReliableDataReceiver : ChannelDataReceiver<ReliableMessage>, IDataReceiver
    {
        /// <summary>
        /// Bound to the same address and port as the UDP socket; TCP and UDP ports are separate, so
        /// both binds can coexist.
        /// </summary>
        private readonly TcpListener _tcpListener;

        public ChannelReliableDataReceiver(string localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            ILogger logger = null)
            : this(IPAddress.Parse(localAddr), localPort, dataProcessor, logger) { }

        public ChannelReliableDataReceiver(IPAddress localAddr, int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            ILogger logger = null)
            : this(new IPEndPoint(localAddr, localPort), dataProcessor, logger) { }

        public ChannelReliableDataReceiver(int localPort,
            Func<long, DateTime, string, bool> dataProcessor,
            ILogger logger = null)
            : this(new IPEndPoint(IPAddress.Any, localPort), dataProcessor, logger) { }

        public ChannelReliableDataReceiver(IPEndPoint localEndPoint,
            Func<long, DateTime, string, bool> dataProcessor,
            ILogger logger = null)
            : base(localEndPoint, (b => ReliableMessage.Decode(b)), dataProcessor, logger, "可靠接收器")
        {
            _tcpListener = new TcpListener(localEndPoint);
        }

        public override bool UseKeepAlive => true;

        protected override void invoke_After_StartRecieving()
        {
            // Runs on its own task because AcceptTcpClient blocks; the loop checks the base
            // running flag between accepts.
            _ = TaskHelper.Run(() =>
            {
                _tcpListener.Start();
                log("开启 Keep-Alive 服务器 ==");

                while (_running)
                {
                    keepAliveRespond();
                }
            });
        }

        /// <summary>
        /// Runs from Close after the running flag is cleared: the fake connection wakes a blocked
        /// AcceptTcpClient so the keep-alive loop sees the flag and ends, and then the listener is
        /// stopped.
        /// </summary>
        protected override void invoke_After_StopRecieving()
        {
            /// TCP 不使用任何主动超时机制
            /// 发送一次socket请求, 进入筛查
            TcpHelper.SendFakeClient(LocalAddress, LocalPort);

            _tcpListener.Stop();
            log("关闭Keep-Alive 服务器 ==");
        }

        protected override void invoke_After_NewMessageReceived(EndPoint senderRemote, ReliableMessage msg)
        {
            /// 最后发送回执
            byte[]? invoice = BitConverter.GetBytes(msg.Id);
            // The receipt is the id's bytes from BitConverter, in machine byte order, followed by
            // the UTF-8 time text in ReliableMessage.TIME_TEMPLATE format; no duplicate check is
            // made here, so every received record, resent or not, is acknowledged and queued.
            string timeStr = msg.Time.ToString(ReliableMessage.TIME_TEMPLATE);
            byte[]? timeBytes = Encoding.UTF8.GetBytes(timeStr);

            if (_socket is not null)
            {
                _socket.SendTo(invoice.Combine(timeBytes), SocketFlags.None, senderRemote);
                log($"已发送回执: Id {msg.Id}, {msg.Time:yyyy-MM-dd hh-mm-ss}", true);
            }
        }

        private void keepAliveRespond()
        {
            TcpClient? client = null;
            try
            {
                /// 等待客户端请求心跳检测
                client = _tcpListener.AcceptTcpClient();

                // The accepted connection is closed in finally straight away; accepting it is the
                // whole keep-alive answer.
                log("收到 Keep-alive 请求 -");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                /// 退出只是为了中断阻塞状态
            }
            catch (Exception ex)
            {
                _logger?.WriteError(ex);
            }
            finally
            {
                client?.Close();
            }
        }
    }
}
