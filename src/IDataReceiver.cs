/*
 * A contract shared by the UDP receivers: the listening endpoint, the processing callback, Start
 * and Close, and whether keep-alive runs and all work is done.
 */
using System;
using System.Net;

namespace brirelio.DataTransfer.Server
{
    public interface IDataReceiver
    {
        Func<long, DateTime, string, bool> DataProcessor { get; }
        IPAddress LocalAddress { get; }
        int LocalPort { get; }

        /// <summary>
        /// 已停止, 且所有消息均已处理.
        /// </summary>
        bool AllHandled { get; }

        bool UseKeepAlive { get; }
        void Close();
        void Start();
    }
}
