using System;
using System.Net;
using System.Net.Sockets;

namespace UDPSupport {
    public class ReceiverSocket {
        public const int MAX_MESSAGE_LENGTH = 512;        // Small things on the internet should be no larger than this
        public static int DEFAULT_PORT = 9861;

        public ReceiverSocket() : this(DEFAULT_PORT) {
        }

        public Socket rcvSock = null;                                     // Socket for receiving
        public byte[] databuf = new byte[MAX_MESSAGE_LENGTH];             // We define a fixed-size storage for datagrams
        private IPEndPoint rcvAddress = null;                            // Local address and port the receiver is bound to

        public delegate void UDPMessageReceived(byte[] msg, IPEndPoint from);
        public event UDPMessageReceived OnReceive;

        public EndPoint remote = new IPEndPoint(IPAddress.Any, 0);                       // Prepare for receiving async data            
        IAsyncResult res = null;

        public ReceiverSocket(int port) {         
            rcvSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);                       // With UDP sockets we can send or receive without needing to following complicated protocols
            rcvSock.EnableBroadcast = false;                                                        // Don't allow broadcasting                                    

            rcvAddress = new IPEndPoint(IPAddress.Any, port);
            // Binding to Any accepts datagrams arriving on every local IPv4 interface; binding
            // fails if another socket already holds the port.
            rcvSock.Bind(rcvAddress);                                                                       // Open a receiving socket on our IPAdress at port 'port' in memory 
            // Applies only to the blocking Receive, which throws a SocketException after 500 ms
            // with no datagram.
            rcvSock.ReceiveTimeout = 500;                                                               // Set the timeout at half second
        }

        /// <summary>
        /// Blocks the caller; the returned array is trimmed to the datagram's real length, for
        /// example 37 bytes for a 37-byte message.
        /// </summary>
        public byte[] Receive() {
            byte[] databuf = new byte[1024];                                // Make a buffer ready for 1k data
            int len = 0;

            len = rcvSock.Receive(databuf);                                 // Receive that data and get it's size in bytes

            byte[] ret = new byte[len];                                     // Create a buffer for just the right amount of data
            Array.Copy(databuf, ret, len);                                  // Move it to that

            return ret;                                                     // Return it
        }

        public void StopReceiving() {
            // res is set only by StartReceive, so before that call the socket is left open.
            if (res != null) {
                rcvSock.Close();                                                                 // This works without this null check, and ends the receive task, but throws an exception
			}
        }

        public void StartReceive() {
            res = rcvSock.BeginReceiveFrom(databuf, 0, databuf.Length, SocketFlags.None, ref remote, new AsyncCallback(rcvRoutine), null);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so OnReceive handlers are not called on the thread that
        /// called StartReceive.
        /// </summary>
        private void rcvRoutine(IAsyncResult ar) {
            EndPoint tempRemote = new IPEndPoint(IPAddress.Any, 0);

            try {
                int nrRead = rcvSock.EndReceiveFrom(ar, ref tempRemote);
                byte[] buffer = new byte[nrRead];
                // The payload must be copied out before databuf is replaced and the next receive
                // is posted.
                Array.Copy(databuf, buffer, nrRead);

                databuf = new byte[ReceiverSocket.MAX_MESSAGE_LENGTH];
                // Posting the next receive before invoking the handler keeps datagrams flowing
                // while a slow handler runs.
                res = rcvSock.BeginReceiveFrom(databuf, 0, databuf.Length, SocketFlags.None, ref remote, new AsyncCallback(rcvRoutine), null);

                // Copying the event to a local avoids a race with a subscriber detaching between
                // the check and the call.
                UDPMessageReceived handler = OnReceive;
                if (handler != null) {
                    handler(buffer, tempRemote as IPEndPoint);
                }
            } catch (ObjectDisposedException) { }   // Closing the socket ends the receive task by throwing this
            catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted) { }   // or this, for the receive it aborts
        }
    }
}
