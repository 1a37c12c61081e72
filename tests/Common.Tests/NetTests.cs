/*
 * Tests the Common.Net socket classes against a TcpStandIn peer. The first test checks that
 * WebSocketConnection.Receive collects 6 bytes sent in two parts 300 ms apart. It then checks that
 * the next receive times out with null and sets ReceiveError when nothing more comes. The second
 * checks that a non-blocking SocketConnection with an 8 KiB send buffer still delivers all of a 4
 * MiB buffer, which the peer counts until the connection closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common.Net;
using Xunit;

namespace Common.Tests
{
    public class NetTests
    {
        [Fact]
        public void FixedLengthReceivesWaitForAllTheirBytesAndOnlyForThem()
        {
            using (TcpStandIn server = new TcpStandIn())
            {
                // The socket is passed in unconnected; the static Connect below connects it within
                // 5 s and reports failure through ConnectError.
                WebSocketConnection ws = new WebSocketConnection("127.0.0.1", 42, server.Port, new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
                WebSocketConnection.Connect(new IPEndPoint(IPAddress.Loopback, server.Port), ws, 5000);
                Assert.False(ws.ConnectError);
                using (Socket peer = server.Accept())
                {
                    peer.Send(Encoding.ASCII.GetBytes("abc"));
                    // The second half arrives 300 ms later, so a receive that returned after "abc"
                    // would fail the next assert.
                    Task.Delay(300).ContinueWith(_ => peer.Send(Encoding.ASCII.GetBytes("def")));
                    WebSocketConnection.WebSocketMessage message = WebSocketConnection.Receive(ws, 6, 5000);
                    Assert.False(ws.ReceiveError);
                    Assert.Equal("abcdef", Encoding.ASCII.GetString(message.byteData, 0, message.totalBytesRead));

                    // nothing more comes, so the next receive times out
                    Assert.Null(WebSocketConnection.Receive(ws, 2, 500));
                    Assert.True(ws.ReceiveError);
                }
                ws.Socket.Close();
            }
        }

        [Fact]
        public void NonBlockingConnectionDeliversAllOfALargeSend()
        {
            using (TcpStandIn server = new TcpStandIn())
            {
                SocketConnection connection = SocketFactory.CreateConnection(server.Port, IPAddress.Loopback, false);
                Assert.False(connection.Blocking);
                // A small send buffer makes the non-blocking socket accept only part of the data
                // at a time, so SendData has to keep sending until all of it is out.
                connection.Socket.SendBufferSize = 8192;
                using (Socket peer = server.Accept())
                {
                    Task<long> received = Task.Run(() =>
                    {
                        long total = 0;
                        byte[] buffer = new byte[65536];
                        // The peer counts bytes until Receive returns 0, which follows Disconnect;
                        // Result waits for that total.
                        for (int n; (n = peer.Receive(buffer)) > 0; )
                            total += n;
                        return total;
                    });
                    // 4 << 20 is 4,194,304 bytes, 512 times the send buffer.
                    byte[] data = new byte[4 << 20];
                    Assert.True(connection.SendData(data));
                    connection.Disconnect();
                    Assert.Equal(data.Length, received.Result);
                }
            }
        }
    }
}
