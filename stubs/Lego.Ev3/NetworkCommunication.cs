// Stand-in for the brick library's Wi-Fi link: carries the packets over TCP, port 5555.
using System.IO;
using System.Net.Sockets;
using Lego.Ev3.Core;

namespace Lego.Ev3.Desktop
{
    public class NetworkCommunication : ICommunication
    {
        private const int Port = 5555;

        private readonly string _address;
        private TcpClient _client;
        private NetworkStream _stream;

        public NetworkCommunication(string address)
        {
            _address = address;
        }

        /// <summary>
        /// Opens the TCP link and sends packets at once; the library's link first sends the brick
        /// the unlock request that the EV3 Wi-Fi protocol needs.
        /// </summary>
        public void Connect()
        {
            try
            {
                _client = new TcpClient(_address, Port);
                _stream = _client.GetStream();
            }
            catch (SocketException e)
            {
                throw new IOException("No brick answers at " + _address + ":" + Port, e);
            }
        }

        public void Disconnect()
        {
            _client?.Close();
        }

        public void Write(byte[] packet)
        {
            _stream.Write(packet, 0, packet.Length);
        }

        public byte[] Read()
        {
            var size = new byte[2];
            this.ReadExactly(size, 0, 2);
            var packet = new byte[2 + (size[0] | size[1] << 8)];
            packet[0] = size[0];
            packet[1] = size[1];
            this.ReadExactly(packet, 2, packet.Length - 2);
            return packet;
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = _stream.Read(buffer, offset, count);
                if (read == 0)
                    throw new IOException("The brick closed the link");
                offset += read;
                count -= read;
            }
        }
    }
}
