/*
 * Receives UDP datagrams on one local endpoint, decodes them and passes each one to a processing
 * callback, keeping the work in two queues. Start binds the socket and runs up to four background
 * loops. The receiver asks the before-enqueue hook whether to keep each message, queues it and
 * calls the after-enqueue hook. One worker hands queued messages to DataProcessor, another retries
 * failed ones with DataReprocessor about once a second, and, when keep-alive is on, a TCP listener
 * accepts and closes connections. A failure in either handler puts the message into the failed
 * queue, and Close sends a fake datagram and a fake TCP connection to the receiver's own port so
 * the blocked calls return.
 */
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Net.Socket;
using brirelio.Next.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace brirelio.DataTransfer.Server
{
    public abstract class DataReceiver<T> : IDataReceiver
        where T : class, IMessage
    {
        #region 字段

        /// <summary>
        /// Volatile because every background loop polls it; it is the only stop signal, as there is
        /// no cancellation token.
        /// </summary>
        private volatile bool _running;

        protected Socket _socket;
        protected readonly ILogger _logger;
        private readonly string _name;

        private readonly Func<byte[], T> _decodeFunc;
        private readonly IPEndPoint _ipe;
        /// <summary>
        /// Null when keep-alive is off; UseKeepAlive and Start test for that.
        /// </summary>
        private readonly TcpListener _tcpListener;

        /// <summary>
        /// Messages here wait for DataProcessor; _failedQueue holds those that failed either
        /// handler and waits for DataReprocessor.
        /// </summary>
        private readonly BlockQueue<T> _receiveQueue = new BlockQueue<T>();
        private readonly BlockQueue<T> _failedQueue = new BlockQueue<T>();

        private readonly int _rcv_buffer_length = 1024 * 64;
        #endregion

        #region 构造

        public DataReceiver(IPEndPoint localEndPoint,
            Func<byte[], T> decodeFunc,
            Func<long, DateTime, string, bool> dataProcessor,
            Func<long, DateTime, string, bool> dataReprocessor,
            ILogger logger = null,
            string name = "",
            bool useKeepAlive = true)
        {
            dataProcessor.ShouldBeNotNullArgument(nameof(dataProcessor));

            DataProcessor = dataProcessor;
            DataReprocessor = dataReprocessor;
            _ipe = localEndPoint;
            _logger = logger;
            _name = name;
            _decodeFunc = decodeFunc;

            if (useKeepAlive)
            {
                _tcpListener = new TcpListener(localEndPoint);
            }
        }

        #endregion

        #region 属性

        /// <summary>
        /// 目标端口
        /// </summary>
        public int LocalPort => _ipe.Port;
        public IPAddress LocalAddress => _ipe.Address;

        public Func<long, DateTime, string, bool> DataProcessor { get; }

        /// <summary>
        /// 数据存储所需的重新处理器.
        /// 为了实现故障恢复.
        /// </summary>
        public Func<long, DateTime, string, bool> DataReprocessor { get; }

        public bool AllHandled => !_running && _receiveQueue.Count == 0 && _failedQueue.Count == 0;

        /// <summary>
        /// A snapshot of the new messages followed by the failed ones; the queues themselves are
        /// not changed.
        /// </summary>
        public IEnumerable<T> UnhandledMessages
            => _receiveQueue.ToArray().Concat(_failedQueue.ToArray());

        public bool UseKeepAlive => _tcpListener is not null;

        protected bool IsRunning => _running;

        #endregion

        #region 方法

        /// <summary>
        /// 开启
        /// </summary>
        public void Start()
        {
            if (_running) return;

            // An IPv4 datagram socket, so the endpoint must be an IPv4 address.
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

            _running = true;
            log($"=========== 服务器开始监听 {LocalAddress}:{LocalPort} =============");

            _ = TaskHelper.Run(() =>
            {
                EndPoint senderRemote = new IPEndPoint(IPAddress.Any, 0);

                while (_running)
                {
                    T? msg = recievingNextMessage(ref senderRemote);

                    // Close wakes this loop with a datagram of its own; checking the flag again
                    // here keeps that datagram, or anything else received during shutdown, out of
                    // the queue.
                    if (!_running) return;

                    if (msg is null) continue;

                    // The before hook can veto the message, and then it is neither queued nor
                    // passed to the after hook.
                    if (invoke_before_messageEnqueue(senderRemote, msg))
                    {
                        _receiveQueue.Enqueue(msg);
                        invoke_after_messageEnqueue(senderRemote, msg);
                    }
                }
            });

            _ = TaskHelper.Run(() =>
            {
                while (_running)
                {
                    T msg = _receiveQueue.Dequeue();
                    handleMessage(msg);
                }
            });

            _ = TaskHelper.Run(() =>
            {
                while (_running)
                {
                    T msg = _failedQueue.Dequeue();
                    rehandleMessage(msg);

                    // About one retry per second; a message that keeps failing returns to the
                    // failed queue through handle and is retried at this pace.
                    System.Threading.Thread.Sleep(1000);
                }

            });

            // Accept blocks, so the keep-alive listener gets a loop of its own.
            if (_tcpListener is not null)
            {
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

            invoke_after_startReceiving();
        }

        public void Close()
        {
            if (!_running) return;

            try
            {
                // Cleared first, so each loop stops at its next flag check once its blocking call
                // returns.
                _running = false;

                /// 尝试发送一个假请求关闭临界区!
                /// 发送数据, 让socket尽快退出临界区!
                SocketHelper.TrySendFakeDatagram(LocalAddress, LocalPort);

                /// TCP 不使用任何主动超时机制
                /// 发送一次socket请求, 进入筛查
                TcpHelper.SendFakeClient(LocalAddress, LocalPort);

                if (_tcpListener is not null)
                {
                    _tcpListener.Stop();
                    log("关闭 Keep-Alive 服务器 ==");
                }

                log("停止接收!");
            }
            catch (Exception ex)
            {
                log(ex.Message, true);
            }
            finally
            {
                // The socket is closed in finally, so it is released even if a step above throws;
                // a receive still blocked then ends with an exception that is not logged because
                // the flag is already false.
                _socket?.Close();
                _socket?.Dispose();
                log("关闭服务器 ================================");
            }

        }

        /// <summary>
        /// 重载此方法影响积压的状况
        /// </summary>
        /// <param name="senderRemote"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        protected virtual bool invoke_before_messageEnqueue(EndPoint senderRemote, T msg)
            => true;

        protected virtual void invoke_after_messageEnqueue(EndPoint senderRemote, T msg)
        { }

        protected virtual void invoke_after_startReceiving() { }
        protected virtual void invoke_after_stopReceiving() { }

        #endregion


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

        private void keepAliveRespond()
        {
            TcpClient? client = null;
            try
            {
                /// 等待客户端请求心跳检测
                client = _tcpListener?.AcceptTcpClient();

                log("收到 Keep-alive 请求 -");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                /// 退出只是为了中断阻塞状态
                /// 忽略, 无需打印.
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

        private T recievingNextMessage(ref EndPoint senderRemote)
        {
            byte[]? receivedBytes = null;

            try
            {
                _ = _socket ?? throw new Exception("Sokect is null");

                receivedBytes = new byte[_rcv_buffer_length];
                _socket.ReceiveFrom(receivedBytes, ref senderRemote);

                // The decoder gets the whole 65,536-byte buffer; the byte count ReceiveFrom
                // returns is not used, so bytes past the datagram stay zero.
                T msg = _decodeFunc(receivedBytes);
                // A decoder that returns null makes this line throw, and the general catch then
                // yields null.
                log($"收到消息: id {msg!.Id} 内容: \"{msg.RawString}\"");

                return msg;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                /// 退出只是为了中断阻塞状态
                /// 无需记录Log.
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
                // Errors while running are logged; after Close they come from the socket shutting
                // down and are dropped.
                if (_running)
                {
                    _logger?.WriteError(ex);
                }
            }

            return null;
        }

        private void handleMessage(T msg)
        {
            log($"尝试处理Id {msg.Id}, time: {msg.Time}...", true);
            handle(msg, DataProcessor);
        }

        private void rehandleMessage(T msg)
        {
            log($"尝试重新处理Id {msg.Id}, time: {msg.Time}...");
            handle(msg, DataReprocessor);
        }

        /// <summary>
        /// Shared by both workers: success is only logged, while a false result or an exception
        /// sends the message to the failed queue.
        /// </summary>
        private void handle(T msg, Func<long, DateTime, string, bool> handler)
        {
            // With no handler the message is dropped silently, so a failed message taken for retry
            // while DataReprocessor is null is not queued again.
            if (handler is null) return;

            // A handler that throws counts as a failure, so the worker loop goes on.
            bool success = false;
            try
            {
                success = handler(msg.Id, msg.Time, msg.RawString);
            }
            catch (Exception ex)
            {
                _logger?.WriteError(ex);
            }

            if (success)
            {
                log($"成功处理: id {msg.Id}, time: {msg.Time}");
            }
            else
            {
                _failedQueue.Enqueue(msg);
                log($"处理失败: Id {msg.Id}, time: {msg.Time}");
            }
        }

        protected virtual void invoke_after_handleMessage(T msg, bool success)
        { }
    }
}
