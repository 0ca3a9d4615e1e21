/*
 * xUnit tests that check the send, broadcast and receive sockets over loopback, mostly on separate
 * fixed ports. The broadcast test uses the default ports. Each test sends text or bytes and checks
 * what a blocking Receive or the OnReceive event yields. The cases include separate and ordered
 * datagrams, the 512-byte cut, empty datagrams, a Receive with nothing arriving that raises
 * SocketException, and a host name rejected with FormatException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace UDPSupport.Tests {
    // Run by tests/run inside a private network namespace, where the broadcast stays on loopback.
    public class SocketTests {
        [Fact]
        public void SendDeliversEachMessageWithOnlyItsOwnBytes() {
            // The receiver is created before anything is sent, so both datagrams have a bound port
            // to arrive at. The two Receive calls check that the datagrams stay separate and in
            // order.
            ReceiverSocket receiver = new ReceiverSocket(9871);
            SendSocket sender = new SendSocket("127.0.0.1", 9871);
            sender.Send("hello world");
            sender.Send("bye");
            Assert.Equal("hello world", Encoding.UTF8.GetString(receiver.Receive()));
            Assert.Equal("bye", Encoding.UTF8.GetString(receiver.Receive()));
        }

        [Fact]
        public void SendToHostNameThrowsFormatException() {
            Assert.Throws<FormatException>(() => new SendSocket("localhost", 9872));
        }

        [Fact]
        public void BroadcastOnDefaultPortDeliversEachMessageWithOnlyItsOwnBytes() {
            ReceiverSocket receiver = new ReceiverSocket();
            BroadcastSocket broadcaster = new BroadcastSocket();
            broadcaster.Broadcast("hello world");
            broadcaster.Broadcast("bye");
            Assert.Equal("hello world", Encoding.UTF8.GetString(receiver.Receive()));
            Assert.Equal("bye", Encoding.UTF8.GetString(receiver.Receive()));
        }

        [Fact]
        public void ReceiveReturnsDatagramTrimmedToItsLengthAndCutAt512Bytes() {
            ReceiverSocket receiver = new ReceiverSocket(9873);
            SendSocket sender = new SendSocket("127.0.0.1", 9873);
            // The cast wraps, so i = 256 becomes 0 and the bytes run 0 to 255 and repeat over 600
            // entries. The expected result is the first 512, then an empty array for the
            // zero-length datagram.
            byte[] longMessage = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            sender.Send(longMessage);
            sender.Send(new byte[0]);
            Assert.Equal(longMessage.Take(512), receiver.Receive());
            Assert.Empty(receiver.Receive());
        }

        [Fact]
        public void ReceiveWithNothingArrivingThrowsSocketException() {
            ReceiverSocket receiver = new ReceiverSocket(9874);
            Assert.Throws<SocketException>(() => receiver.Receive());
        }

        [Fact]
        public void StartReceiveRaisesOnReceiveForEachDatagramUntilStopped() {
            ReceiverSocket receiver = new ReceiverSocket(9875);
            ConcurrentBag<string> received = new ConcurrentBag<string>();
            SemaphoreSlim arrived = new SemaphoreSlim(0);
            receiver.OnReceive += (msg, from) => {
                received.Add(from.Address + " " + Encoding.UTF8.GetString(msg));
                arrived.Release();
            };
            receiver.StartReceive();
            SendSocket sender = new SendSocket("127.0.0.1", 9875);
            sender.Send("one");
            sender.Send("two");
            // Each Wait consumes one Release from the handler, so each of the two must succeed
            // within two seconds.
            Assert.True(arrived.Wait(2000) && arrived.Wait(2000));

            receiver.StopReceiving();
            sender.Send("three");
            // The pause gives a datagram sent after StopReceiving time to arrive. The bag must
            // still hold only the first two, sorted because the order of handler calls is not
            // asserted.
            Thread.Sleep(200);
            Assert.Equal(new[] { "127.0.0.1 one", "127.0.0.1 two" }, received.OrderBy(s => s));
            new ReceiverSocket(9875).rcvSock.Close();
        }
    }
}
