/*
 * Tests SimpleDataReceiver, ReliableDataReceiver and the keep-alive TCP listener through real
 * loopback sockets. The tests cover freeing the port on Close, argument checks, order and Ids,
 * failed records going to the reprocessor, receipts and dropped duplicates, dropped malformed
 * datagrams, and Decode errors. Each socket test takes a port from Udp.FreePort, starts the
 * receiver, and closes it in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace brirelio.DataTransfer.Server.Tests
{
    public class DataReceiverTests
    {
        [Fact]
        public void Close_ends_the_receiver_and_frees_its_port()
        {
            // Start is followed at once by Close, with no traffic, so AllHandled is expected true.
            int port = Udp.FreePort();
            SimpleDataReceiver receiver = new SimpleDataReceiver("127.0.0.1", port, (id, time, text) => true);
            receiver.Start();
            receiver.Close();

            Assert.True(receiver.AllHandled);
            using UdpClient again = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }

        [Fact]
        public void Keep_alive_listener_accepts_tcp_connections()
        {
            int simplePort = Udp.FreePort();
            int channelPort = Udp.FreePort();
            IDataReceiver[] receivers =
            {
                new SimpleDataReceiver("127.0.0.1", simplePort, (id, time, text) => true),
                new ChannelReliableDataReceiver("127.0.0.1", channelPort, (id, time, text) => true),
            };

            foreach (IDataReceiver receiver in receivers)
            {
                // Both kinds are expected to have UseKeepAlive on after construction.
                Assert.True(receiver.UseKeepAlive);
                receiver.Start();
                try
                {
                    // A TCP connect to LocalPort is retried every 20 ms until one succeeds, within
                    // ten seconds.
                    Udp.WaitUntil(() =>
                    {
                        using TcpClient client = new TcpClient();
                        try { client.Connect(IPAddress.Loopback, receiver.LocalPort); return true; }
                        catch (SocketException) { return false; }
                    });
                }
                finally
                {
                    receiver.Close();
                }
            }
        }

        [Fact]
        public void Invalid_arguments_throw()
        {
            // The test expects FormatException when the address text cannot be parsed.
            Assert.Throws<FormatException>(() => new SimpleDataReceiver("not an address", 1, (id, time, text) => true));
            // These constructors take only a port, and the test expects null delegates to throw
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new ReliableDataReceiver(1, null, null));
            Assert.Throws<ArgumentNullException>(() => new ChannelReliableDataReceiver(1, null));
        }

        [Fact]
        public void Simple_receiver_processes_datagrams_in_order()
        {
            int port = Udp.FreePort();
            ConcurrentQueue<(long Id, string Text)> processed = new ConcurrentQueue<(long, string)>();
            SimpleDataReceiver receiver = new SimpleDataReceiver("127.0.0.1", port,
                (id, time, text) => { processed.Enqueue((id, text)); return true; });
            receiver.Start();
            try
            {
                using UdpClient sender = Udp.Sender();
                sender.Send(port, Encoding.UTF8.GetBytes("first"));
                // The second datagram is multi-byte UTF-8, so the text must be decoded as UTF-8 to
                // compare equal.
                sender.Send(port, Encoding.UTF8.GetBytes("第二"));

                Udp.WaitUntil(() => processed.Count == 2);
                Assert.Equal("first|第二", string.Join("|", processed.Select(p => p.Text)));
                // SimpleMessage takes its Id from Interlocked.Increment on one static counter, so
                // the datagram decoded first gets the smaller Id.
                Assert.True(processed.First().Id < processed.Last().Id);
            }
            finally
            {
                receiver.Close();
            }
        }

        [Fact]
        public void Failed_record_goes_to_the_reprocessor()
        {
            int port = Udp.FreePort();
            ConcurrentQueue<string> reprocessed = new ConcurrentQueue<string>();
            SimpleDataReceiver receiver = new SimpleDataReceiver("127.0.0.1", port,
                (id, time, text) => text == "throw" ? throw new InvalidOperationException() : false,
                (id, time, text) => { reprocessed.Enqueue(text); return true; });
            receiver.Start();
            try
            {
                using UdpClient sender = Udp.Sender();
                sender.Send(port, Encoding.UTF8.GetBytes("throw"));
                sender.Send(port, Encoding.UTF8.GetBytes("retry me"));

                Udp.WaitUntil(() => reprocessed.Count == 2);
                Assert.Equal("throw|retry me", string.Join("|", reprocessed));
            }
            finally
            {
                receiver.Close();
            }
        }

        [Fact]
        public void Reliable_receiver_sends_receipts_and_drops_duplicates()
        {
            int port = Udp.FreePort();
            ConcurrentQueue<(long Id, DateTime Time, string Text)> processed = new ConcurrentQueue<(long, DateTime, string)>();
            ReliableDataReceiver receiver = new ReliableDataReceiver("127.0.0.1", port,
                (id, time, text) => { processed.Enqueue((id, time, text)); return true; }, null);
            receiver.Start();
            try
            {
                using UdpClient sender = Udp.Sender();
                byte[] datagram = Udp.Reliable(42, Udp.Time, "温度 21.5");

                sender.Send(port, datagram);
                Assert.Equal(Udp.Header(42, Udp.Time), sender.Receive());
                // The same datagram is sent again. It still gets a receipt, but the handler is
                // expected to see it only once.
                sender.Send(port, datagram);
                Assert.Equal(Udp.Header(42, Udp.Time), sender.Receive());

                Udp.WaitUntil(() => processed.Count == 1);
                Assert.Equal($"42 {Udp.Time:O} 温度 21.5", string.Join(" ", processed.Select(p => $"{p.Id} {p.Time:O} {p.Text}")));
                // This pause gives a late second processing of the duplicate time to happen before
                // Assert.Single checks there was none.
                System.Threading.Thread.Sleep(200);
                Assert.Single(processed);
            }
            finally
            {
                receiver.Close();
            }
        }

        [Fact]
        public void Reliable_receiver_drops_malformed_datagrams()
        {
            int port = Udp.FreePort();
            ConcurrentQueue<long> processed = new ConcurrentQueue<long>();
            ReliableDataReceiver receiver = new ReliableDataReceiver("127.0.0.1", port,
                (id, time, text) => { processed.Enqueue(id); return true; }, null);
            receiver.Start();
            try
            {
                using UdpClient sender = Udp.Sender();
                // Five bytes are shorter than the 25-byte header, so Decode throws
                // DecodeException. The next receipt read is expected to be for Id 7, so no receipt
                // is expected for the malformed datagram.
                sender.Send(port, new byte[] { 1, 2, 3, 4, 5 });
                sender.Send(port, Udp.Reliable(7, Udp.Time, "ok"));

                Assert.Equal(Udp.Header(7, Udp.Time), sender.Receive());
                Udp.WaitUntil(() => processed.Count == 1);
                Assert.Equal(7, processed.Single());
            }
            finally
            {
                receiver.Close();
            }
        }

        [Fact]
        public void Decode_rejects_short_datagrams_and_bad_times()
        {
            // Ten bytes are fewer than the 25 bytes of header.
            Assert.Throws<DecodeException>(() => ReliableMessage.Decode(new byte[10]));
            // The time text holds month 13, so TryParseExact with TIME_TEMPLATE fails and Decode
            // throws.
            byte[] badTime = BitConverter.GetBytes(1L).Concat(Encoding.UTF8.GetBytes("20261399999999999text")).ToArray();
            Assert.Throws<DecodeException>(() => ReliableMessage.Decode(badTime));
        }
    }
}
