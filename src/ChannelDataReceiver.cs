/*
 * Receives UDP datagrams on one local endpoint, decodes each into a message and hands it to a
 * processing callback through two unbounded channels. Start binds the socket and launches three
 * background loops. The first blocks on the socket and writes decoded messages into the main
 * channel. The second reads that channel and calls the processor. The third rereads failed
 * messages about every 100 ms, and any message that fails again goes back to the failed channel,
 * so it is retried until it succeeds. Close cancels the shared token, clears the running flag and
 * pokes the socket so the blocking receive returns; subclasses hook in after start, stop and each
 * received message.
 */
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Net.Socket;
using brirelio.Next.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace brirelio.DataTransfer.Server
{
    /// <summary>
    /// 支持可靠传输. 使用的是UDP协议. 双向/请求-响应/数据传输流程如下:
    /// C - 客户端/采集器; S - 服务器/接收器.
    /// 	C           S
    /// 	|-- 报文4 -->|
    /// 	|<-- 回执4 --|
    /// </summary>
    public abstract class ChannelDataReceiver<T> : IDataReceiver
        where T : class, IMessage
    {
        /// <summary>
        /// Read by the receive loop, the error logging and AllHandled from several threads, hence
        /// volatile; it is set true only after the bind succeeds.
        /// </summary>
        protected volatile bool _running;
        /// <summary>
        /// A fresh source is made on each Start because a cancelled one cannot be reset; the
        /// consumer loops read its token once, when they begin.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        protected Socket _socket;
        protected readonly ILogger _logger;
        private readonly string _name;

        private readonly Func<byte[], T> _decodeFunc;
        private readonly IPEndPoint _ipe;

        /// <summary>
        /// Both channels are created once and kept across Close and Start, so records still held
        /// when the loops stop are read again after the next Start.
        /// </summary>
        private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();
        private readonly Channel<T> _failedChannel = Channel.CreateUnbounded<T>();

        /// <summary>
        /// 65,536 bytes; a fresh buffer of this size is allocated for every datagram.
        /// </summary>
        private readonly int _rcv_buffer_length = 1024 * 64;

        public ChannelDataReceiver(IPEndPoint localEndPoint,
            Func<byte[], T> decodeFunc,
            Func<long, DateTime, string, bool> dataProcessor,
            ILogger logger = null,
            string name = "")
        {
            dataProcessor.ShouldBeNotNullArgument(nameof(dataProcessor));

            DataProcessor = dataProcessor;
            _ipe = localEndPoint;
            _logger = logger;
            _name = name;
            _decodeFunc = decodeFunc;

            _cts = new System.Threading.CancellationTokenSource();
        }

        #region 实现 IDataReceiver

        public int LocalPort => _ipe.Port;
        public IPAddress LocalAddress => _ipe.Address;
        public Func<long, DateTime, string, bool> DataProcessor { get; }

        /// <summary>
        /// What both channels hold at this moment; the records stay in their channels.
        /// </summary>
        public List<T> UnhandledMessages => getall().Result;

        /// <summary>
        /// Close also cancels the consumer loops, so records still queued at that point keep this
        /// false.
        /// </summary>
        public bool AllHandled => !_running && UnhandledMessages.Count == 0;

        public virtual bool UseKeepAlive => false;

        /// <summary>
        /// Takes what each channel holds, first new records, then failed ones, and writes it back
        /// at once, so it neither waits nor removes anything.
        /// </summary>
        private Task<List<T>> getall()
        {
            List<T> all = new List<T>();
            foreach (Channel<T> channel in new[] { _channel, _failedChannel })
            {
                List<T> held = new List<T>();
                while (channel.Reader.TryRead(out T m))
                {
                    held.Add(m);
                }

                // Records go back in the order they were read, so a channel holding A then B holds
                // A then B again.
                held.ForEach(m => channel.Writer.TryWrite(m));
                all.AddRange(held);
            }

            return Task.FromResult(all);
        }
        #endregion

        /// <summary>
        /// 开启
        /// </summary>
        public void Start()
        {
            if (_running) return;

            _cts = new System.Threading.CancellationTokenSource();

            // The socket family is InterNetwork, so the endpoint must be an IPv4 address.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                _socket.Bind(_ipe);
            }
            catch
            {
                // Close returns early while not running, so the unbound socket is closed here.
                _socket.Close();
                throw;
            }

            // Set only after a successful bind, so a failed Start leaves the receiver stopped and
            // Start can be called again.
            _running = true;
            log($"===================================服务器开始监听 {LocalAddress}:{LocalPort} =================================================");


            /// 收到的数据放入Channel等待处理
            _ = TaskHelper.Run(async () =>
            {
                // Overwritten by each ReceiveFrom, so after a receive it holds the sender that the
                // after-message hook replies to.
                EndPoint senderRemote = new IPEndPoint(IPAddress.Any, 0);

                while (_running)
                {
                    T msg = recievingNextMessage(ref senderRemote);

                    // Null means an interrupted receive, a decode failure or another socket error;
                    // the loop just waits for the next datagram.
                    if (msg is null) continue;

                    // The record is queued before the hook runs, so a subclass that acknowledges
                    // in that hook only does so for a record the channel already holds.
                    await _channel.Writer.WriteAsync(msg, _cts.Token);

                    // Stops the loop before the hook runs once Close has cancelled, so no reply
                    // goes out during shutdown.
                    if (_cts.IsCancellationRequested)
                    {
                        break;
                    }

                    invoke_After_NewMessageReceived(senderRemote, msg);
                }
            });

            /// 处理正常接收到的数据
            _ = TaskHelper.Run(async () =>
            {
                // The channel is never completed, so cancellation of the token, which makes
                // ReadAllAsync throw, is how this loop stops.
                await foreach (T msg in _channel.Reader.ReadAllAsync(_cts.Token))
                {
                    await handleMessage(msg);
                }
            });

            /// 重新处理处理失败的数据
            _ = TaskHelper.Run(async () =>
            {
                // A record that fails again is written back into this same channel by
                // handleMessage, so it circles here, paced by the 100 ms sleep, until the
                // processor accepts it.
                await foreach (T msg in _failedChannel.Reader.ReadAllAsync(_cts.Token))
                {
                    await handleMessage(msg);

                    System.Threading.Thread.Sleep(100);
                }

            });

            invoke_After_StartRecieving();
        }

        public void Close()
        {
            if (!_running) return;

            try
            {
                // Cancelling first ends both channel consumers; clearing the flag then stops the
                // receive loop once its current ReceiveFrom returns.
                _cts.Cancel();
                _running = false;

                /// 尝试发送一个假请求关闭临界区!
                /// 发送数据, 让socket尽快退出临界区!
                SocketHelper.TrySendFakeDatagram(LocalAddress, LocalPort);

                invoke_After_StopRecieving();

                log("停止接收!");
            }
            catch (Exception ex)
            {
                log(ex.Message, true);
            }
            finally
            {
                _socket?.Close();
                _socket?.Dispose();
                log("关闭服务器 =============================================================");
            }

        }

        protected virtual void invoke_After_NewMessageReceived(EndPoint senderRemote, T msg)
        { }

        protected virtual void invoke_After_StartRecieving() { }
        protected virtual void invoke_After_StopRecieving() { }


        protected void log(string info, bool isDebug = false)
        {
            info = $"[{_name}] {info}";

            if (isDebug)
            {
                _logger?.WriteDebug(info);
                info.WriteLine("log");
            }
            else
            {
                _logger?.WriteInfo(info);
            }
        }

        private T recievingNextMessage(ref EndPoint senderRemote)
        {
            byte[]? receivedBytes = null;

            try
            {
                _ = _socket ?? throw new Exception("Sokect is null");

                receivedBytes = new byte[_rcv_buffer_length];
                _socket.ReceiveFrom(receivedBytes, ref senderRemote);

                // The decoder is handed the whole 65,536-byte buffer; the count ReceiveFrom
                // returns is not used, so bytes past the datagram are left zero.
                T msg = _decodeFunc(receivedBytes);
                // If the decoder returns null, reading Id throws, and the general catch below
                // turns that into a null result.
                log($"收到消息: id {msg!.Id} {msg.RawString}.");

                return msg;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                /// 退出只是为了中断阻塞状态
                /// 阻塞状态中断引发 SocketException. 并非错误, 不可以输出?
            }
            catch (DecodeException de)
            {
                // Only the first 20 characters of the buffer's hex text are logged, followed by
                // the full exception.
                log("消息格式错误: " + receivedBytes?.ToHexString().Substring(0, 20) + ".", true);
                _logger?.WriteError(de);
            }
            catch (Exception ex)
            {
                // Errors that come after Close has cleared the flag, such as the socket being
                // closed under a blocked receive, are dropped without logging.
                if (_running)
                {
                    _logger?.WriteError(ex);
                }
            }

            return null;
        }

        private async Task handleMessage(T msg)
        {
            // A null processor, or one that throws, counts as failure, so the record goes to the
            // failed channel and the loop goes on.
            bool success = false;
            try
            {
                success = DataProcessor is not null && DataProcessor(msg.Id, msg.Time, msg.RawString);
            }
            catch (Exception ex)
            {
                _logger?.WriteError(ex);
            }

            if (success)
            {
                log($"已处理: id {msg.Id}, time:{msg.Time}");
            }
            else
            {
                // Written without a token, so the failed record is kept even while Close is
                // cancelling.
                await _failedChannel.Writer.WriteAsync(msg);
                log($"处理失败: Id {msg.Id}, time:{msg.Time}");
            }
        }
    }
}
