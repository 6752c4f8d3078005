// Stand-in for the maker's brirelio.Next library: only the members that src/ calls.
using System.Net;
using System.Net.Sockets;

namespace brirelio.Next.Net.Socket
{
    public static class SocketHelper
    {
        /// <summary>
        /// Sends one small UDP datagram so that a ReceiveFrom blocked on that port returns.
        /// </summary>
        public static void TrySendFakeDatagram(IPAddress address, int port)
        {
            try
            {
                using UdpClient client = new UdpClient();
                client.Send(new byte[1], 1, new IPEndPoint(Reachable(address), port));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A receiver bound to all addresses is reached on this machine through the loopback.
        /// </summary>
        internal static IPAddress Reachable(IPAddress address)
            => IPAddress.Any.Equals(address) ? IPAddress.Loopback : address;
    }

    public static class TcpHelper
    {
        /// <summary>
        /// Opens and closes one TCP connection so that an AcceptTcpClient blocked on that port returns.
        /// </summary>
        public static void SendFakeClient(IPAddress address, int port)
        {
            try
            {
                using TcpClient client = new TcpClient();
                client.Connect(SocketHelper.Reachable(address), port);
            }
            catch
            {
            }
        }
    }
}
