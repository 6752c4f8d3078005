/*
 * Tests the channel receiver over loopback UDP using the Udp helpers. The first test checks that
 * the receipt equals the sent header. It also checks that a record is handed to the same handler
 * again after returning false and after throwing, until the handler returns true. The second test
 * reads AllHandled and UnhandledMessages after Close, once for a handler that succeeds and once
 * for one that always fails.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace brirelio.DataTransfer.Server.Tests
{
    public class ChannelReliableDataReceiverTests
    {
        [Fact]
        public void Sends_receipt_and_retries_a_failed_record_until_it_succeeds()
        {
            int port = Udp.FreePort();
            int calls = 0;
            string handled = null;
            // The first call returns false, the second throws, and the third stores the record and
            // succeeds, so calls equal to 3 proves two retries before success.
            ChannelReliableDataReceiver receiver = new ChannelReliableDataReceiver("127.0.0.1", port, (id, time, text) =>
            {
                int call = Interlocked.Increment(ref calls);
                if (call == 1) return false;
                if (call == 2) throw new InvalidOperationException();
                handled = $"{id} {time:O} {text}";
                return true;
            });
            receiver.Start();
            try
            {
                using UdpClient sender = Udp.Sender();
                sender.Send(port, Udp.Reliable(9, Udp.Time, "湿度 40"));

                // The receipt is the 25-byte header alone: 8 bytes of Id and the 17-character
                // time.
                Assert.Equal(Udp.Header(9, Udp.Time), sender.Receive());
                Udp.WaitUntil(() => handled is not null);
                Assert.Equal($"9 {Udp.Time:O} 湿度 40", handled);
                Assert.Equal(3, calls);
            }
            finally
            {
                receiver.Close();
            }
        }

        [Fact]
        public void AllHandled_and_UnhandledMessages_answer_after_close()
        {
            int port = Udp.FreePort();
            int processed = 0;
            ChannelReliableDataReceiver succeeding = new ChannelReliableDataReceiver("127.0.0.1", port,
                (id, time, text) => Interlocked.Increment(ref processed) > 0);
            succeeding.Start();
            using (var sender = Udp.Sender())
            {
                sender.Send(port, Udp.Reliable(1, Udp.Time, "a"));
                sender.Receive();
            }
            // Close comes only after the one record is handled, so AllHandled is expected true.
            Udp.WaitUntil(() => processed == 1);
            succeeding.Close();
            Assert.True(succeeding.AllHandled);

            port = Udp.FreePort();
            ChannelReliableDataReceiver failing = new ChannelReliableDataReceiver("127.0.0.1", port, (id, time, text) => false);
            failing.Start();
            using (var sender = Udp.Sender())
            {
                sender.Send(port, Udp.Reliable(2, Udp.Time, "b"));
                // Waiting for the receipt shows the datagram arrived before Close.
                sender.Receive();
            }
            failing.Close();
            // The handler never succeeds, so record 2 is expected among UnhandledMessages. The
            // condition is polled for up to ten seconds.
            Udp.WaitUntil(() => !failing.AllHandled && failing.UnhandledMessages.Any(m => m.Id == 2));
        }
    }
}
