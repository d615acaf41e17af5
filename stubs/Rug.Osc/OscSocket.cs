// Stand-in for Rug.Osc's sockets (Rug.Osc is not served by any registry here): only the members
// that ObteRo calls, over UDP.
using System.Net;
using System.Net.Sockets;

namespace Rug.Osc
{
    public enum OscSocketState
    {
        NotConnected,
        Connected,
        Closed
    }

    public abstract class OscSocket
    {
        // Read by a listening thread while another one connects.
        private volatile OscSocketState _state = OscSocketState.NotConnected;

        protected UdpClient Client { get; private set; }

        public OscSocketState State
        {
            get { return _state; }
        }

        protected void Connect(UdpClient client)
        {
            Client = client;
            _state = OscSocketState.Connected;
        }

        /// <summary>
        /// Closes the socket, which ends a Receive that waits on it.
        /// </summary>
        public void Close()
        {
            _state = OscSocketState.Closed;
            if (Client != null)
            {
                Client.Close();
            }
        }
    }

    /// <summary>
    /// Sends messages from a UDP socket on the local port (0: any free one) to address:remotePort.
    /// </summary>
    public class OscSender : OscSocket
    {
        private readonly IPAddress _address;
        private readonly int _localPort;

        public OscSender(IPAddress address, int remotePort)
            : this(address, 0, remotePort)
        {
        }

        public OscSender(IPAddress address, int localPort, int remotePort)
        {
            _address = address;
            _localPort = localPort;
            Port = remotePort;
        }

        /// <summary>
        /// The remote port.
        /// </summary>
        public int Port { get; private set; }

        public void Connect()
        {
            var client = new UdpClient(_localPort, _address.AddressFamily);
            client.Connect(_address, Port);
            Connect(client);
        }

        public void Send(OscPacket packet)
        {
            // Parse makes messages only.
            byte[] bytes = ((OscMessage)packet).ToByteArray();
            Client.Send(bytes, bytes.Length);
        }
    }

    /// <summary>
    /// Receives packets on a UDP port of every local address.
    /// </summary>
    public class OscReceiver : OscSocket
    {
        private readonly int _port;

        public OscReceiver(int port)
        {
            _port = port;
        }

        public void Connect()
        {
            Connect(new UdpClient(_port));
        }

        /// <summary>
        /// Blocks until a datagram arrives, and returns the message or bundle it holds.
        /// </summary>
        public OscPacket Receive()
        {
            IPEndPoint remote = null;
            byte[] data = Client.Receive(ref remote);
            return OscPacket.Read(data, 0, data.Length);
        }
    }
}
