/*
 * Provides the sender's side for the receiver tests. It finds a free loopback port, opens a
 * loopback UdpClient with a receive timeout, and sends and receives datagrams. It builds
 * ReliableMessage headers and whole datagrams in the layout Decode reads, and polls a condition
 * with a time limit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace brirelio.DataTransfer.Server.Tests
{
    /// <summary>
    /// The sender's side, on 127.0.0.1 only.
    /// </summary>
    internal static class Udp
    {
        /// <summary>
        /// The time includes 456 milliseconds so that the fff part of TIME_TEMPLATE is checked when
        /// the header round-trips.
        /// </summary>
        public static readonly DateTime Time = new DateTime(2026, 12, 13, 10, 20, 30, 456);

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the receiver
            // under test can bind that number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static UdpClient Sender()
        {
            UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // With a 5000 ms timeout, Receive throws SocketException instead of blocking forever
            // when no receipt comes.
            client.Client.ReceiveTimeout = 5000;
            return client;
        }

        public static void Send(this UdpClient client, int port, byte[] datagram)
            => client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));

        public static byte[] Receive(this UdpClient client)
        {
            IPEndPoint remote = null;
            return client.Receive(ref remote);
        }

        /// <summary>
        /// BitConverter.GetBytes uses the machine's byte order, as BitConverter.ToInt64 in Decode
        /// does, so the Id reads back unchanged.
        /// </summary>
        public static byte[] Header(long id, DateTime time)
            => BitConverter.GetBytes(id).Concat(Encoding.UTF8.GetBytes(time.ToString(ReliableMessage.TIME_TEMPLATE))).ToArray();

        public static byte[] Reliable(long id, DateTime time, string text)
            => Header(id, time).Concat(Encoding.UTF8.GetBytes(text)).ToArray();

        /// <summary>
        /// Polls every 20 ms and fails the test with "timed out" once ten seconds pass.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
