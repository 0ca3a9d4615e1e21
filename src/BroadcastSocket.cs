using System.Text;
using System.Net;
using System.Net.Sockets;

namespace UDPSupport {
    public class BroadcastSocket {
        public const int MAX_MESSAGE_LENGTH = 512;        // Small things on the internet should be no larger than this
        public static int DEFAULT_PORT = 9861;

        public BroadcastSocket() : this(DEFAULT_PORT) {
        }

        public Socket sendSock = null;                                    // Socket for sending
        public byte[] databuf = new byte[MAX_MESSAGE_LENGTH];             // We define a fixed-size storage for datagrams
        private IPEndPoint sendAddress = null;                            // Broadcast address and port the datagrams go to

        public BroadcastSocket(int port) {
            sendAddress = new IPEndPoint(IPAddress.Broadcast, port);
            sendSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Without this flag, SendTo to the broadcast address is refused by the socket.
            sendSock.EnableBroadcast = true;
        }

        public void Broadcast(string sMsg) {
            UTF8Encoding utf8 = new UTF8Encoding();
            Broadcast(utf8.GetBytes(sMsg));
        }

        /// <summary>
        /// Input beyond 512 bytes is dropped; only the copied bytes are sent, so a 5-byte message sends 5 bytes.
        /// </summary>
        public void Broadcast(byte[] buffer) {
            //Copy it into the data buffer
            for (int i = 0; i < MAX_MESSAGE_LENGTH && i < buffer.Length; i++) {
                databuf[i] = buffer[i];
            }
            sendSock.SendTo(databuf, System.Math.Min(buffer.Length, MAX_MESSAGE_LENGTH), SocketFlags.None, sendAddress);               // Send it off to the network
        }
    }
}
