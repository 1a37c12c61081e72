/*
 * Tests ChatServer's framing over a raw loopback socket, with the test acting as the server end.
 * The constructor points a ChatServer at a TcpStandIn, subscribes a blocking collection to its
 * messages, connects with ConnectPA and accepts that connection as link. SendFrame writes frames
 * to the client, and ReadFrame reads the frames the client writes back. The tests check delivery
 * to a subscriber, the answer to a ping and that a sent command reaches the wire unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Chat;
using Common.Chat.Messages;
using Xunit;

namespace Common.Tests
{
    [Collection("Loopback")]
    public class ChatServerTests : IDisposable
    {
        private readonly TcpStandIn server = new TcpStandIn();
        private readonly ChatServer chat;
        private readonly Socket link;
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public ChatServerTests()
        {
            chat = new ChatServer(IPAddress.Loopback, server.Port, "127.0.0.1", "anna", 42);
            chat.Subscribe("test", received.Add);
            Assert.True(chat.ConnectPA(server.Port));
            link = server.Accept();
        }

        public void Dispose()
        {
            // The client is terminated first, then the accepted socket and the listener are
            // closed.
            chat.Terminate(true);
            link.Close();
            server.Dispose();
        }

        private void SendFrame(string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            // 0x81 is a WebSocket text frame with the final-fragment bit set; payloads under 126
            // bytes put their length in the second byte, longer ones put 126 there and follow it
            // with a 16-bit big-endian length, and no mask is sent. The first test's JSON is over
            // 150 bytes and so takes the longer form.
            byte[] header = payload.Length < 126 ? new byte[] { 0x81, (byte)payload.Length } : new byte[] { 0x81, 126, (byte)(payload.Length >> 8), (byte)payload.Length };
            link.Send(header.Concat(payload).ToArray());
        }

        private byte[] Read(int count)
        {
            byte[] data = new byte[count];
            // Receive may return fewer bytes than asked for, so it is called again until count
            // bytes are in; the 5 s receive timeout set by Accept bounds each wait.
            for (int read = 0; read < count; )
                read += link.Receive(data, read, count - read, SocketFlags.None);
            return data;
        }

        private byte[] ReadFrame()
        {
            byte[] header = Read(2);
            if (header[1] == 126)
                header = header.Concat(Read(2)).ToArray();
            // The second byte is used as the length as it stands, so this reads only frames whose
            // mask bit is clear and whose payload is under 64 KiB.
            int length = header.Length == 2 ? header[1] : (header[2] << 8) | header[3];
            return header.Concat(Read(length)).ToArray();
        }

        [Fact]
        public void FrameFromTheServerReachesTheSubscriber()
        {
            string json = "{\"command\":\"8002\",\"sequence\":\"5\",\"type\":\"0\",\"data\":{\"message_text\":\"" + new string('x', 150) + "\"}}";
            SendFrame(json);
            string message;
            Assert.True(received.TryTake(out message, 5000));
            Assert.Equal(json, message);
        }

        [Fact]
        public void PingIsAnsweredWithItsSequence()
        {
            SendFrame("{\"command\":\"1100\",\"sequence\":\"77\",\"type\":\"0\",\"data\":{}}");
            byte[] frame = ReadFrame();
            // The two-byte header is skipped; the reply must echo command 1100 and sequence 77 and
            // must not be a request.
            Message reply = JsonChat.ParseMessageInfo(Encoding.UTF8.GetString(frame, 2, frame.Length - 2));
            Assert.Equal(1100, reply.CommandInt);
            Assert.Equal("77", reply.Sequence);
            Assert.NotEqual(JsonChat.MESSAGE_TYPE_REQUEST, reply.Type);
        }

        [Fact]
        public void SentCommandArrivesFramed()
        {
            byte[] command;
            JsonChat.CreateRequest(8003, new ChatMessageRequestPayload { MessageText = "hi", Recipient = "bob" }, out command);
            Assert.True(chat.SendCommand(command));
            // CreateRequest already gives a whole frame, so SendCommand must write those exact
            // bytes and nothing more.
            Assert.Equal(command, ReadFrame());
        }
    }
}
