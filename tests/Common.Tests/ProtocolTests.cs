/*
 * Checks the chat protocol helpers against their own output. A JSON request frame is built and
 * then read back in the same order a receiver would use: the two header bytes, then the extended
 * length, then the JSON envelope, then the typed message. An XML request's id is echoed into
 * hand-written responses to check the success and error fields. The emoticon table is checked
 * against HTML-encoded text.
 */
using System;
using System.Text;
using System.Xml;
using Common.Chat;
using Common.Chat.Messages;
using Xunit;

namespace Common.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void JsonRequestFrameParsesBackToTheSameMessage()
        {
            // 200 characters pushes the payload past 125 bytes, so the short length field should
            // hold the marker 126 and the real length should follow in two extra bytes.
            string text = new string('x', 200);
            byte[] frame;
            int sequence = JsonChat.CreateRequest(8003, new ChatMessageRequestPayload { MessageText = text, Recipient = "bob" }, out frame);

            // Only the first two bytes go to ParseHeader; the extended length is read in a second
            // step that fills in the same header by ref.
            JsonChat.Frame header = JsonChat.ParseHeader(new[] { frame[0], frame[1] });
            Assert.Equal(1, header.opcode);
            Assert.Equal(126, header.payloadLen);
            Assert.True(JsonChat.ParsePayloadBytes(new[] { frame[2], frame[3] }, ref header));
            // Two header bytes plus two length bytes and no mask, so everything after byte 4 is
            // the JSON text.
            Assert.Equal(frame.Length - 4, header.extendedPayload);

            string json = Encoding.UTF8.GetString(frame, 4, header.extendedPayload);
            // The envelope is read on its own before the typed parse, and its sequence must equal
            // the one CreateRequest returned.
            Message info = JsonChat.ParseMessageInfo(json);
            Assert.Equal(8003, info.CommandInt);
            Assert.Equal(sequence, info.SequenceInt);
            Assert.Equal(JsonChat.MESSAGE_TYPE_REQUEST, info.Type);
            ChatMessageRequest request = JsonChat.ParseMessage<ChatMessageRequest>(json);
            Assert.Equal(text, request.Data.MessageText);
            Assert.Equal("bob", request.Data.Recipient);
        }

        [Fact]
        public void XmlResponseCarriesSuccessOrTheError()
        {
            XmlDocument req = XmlChat.CreateReq(XmlChat.REQUEST_TYPES.START_CHAT_SERVER);
            XmlNode reqNode = req.SelectSingleNode("req");
            Assert.Equal(XmlChat.REQUEST_TYPES.START_CHAT_SERVER.ToString(), reqNode.Attributes["cmd"].Value);
            // The request's id is reused in both responses so ParseResp sees replies that match
            // this request.
            string id = reqNode.Attributes["id"].Value;

            string errText;
            int errCode;
            Assert.True(XmlChat.ParseResp("<resp id=\"" + id + "\" cmd=\"2\" success=\"true\"><server port1=\"5000\"/></resp>", out errText, out errCode));
            // On failure ParseResp returns false and fills errText and errCode from the
            // attributes; success="true" gives true.
            Assert.False(XmlChat.ParseResp("<resp id=\"" + id + "\" cmd=\"2\" success=\"false\" errText=\"bad password\" errCode=\"17\"/>", out errText, out errCode));
            Assert.Equal("bad password", errText);
            Assert.Equal(17, errCode);
        }

        [Fact]
        public void NoEmoticonMatchesInsideEncodedChatText()
        {
            // The chat window HTML-encodes a line before it swaps emoticons for images.
            string text = System.Web.HttpUtility.HtmlEncode("('ok') \"a\" <b> & c");
            // Column 0 of the two-dimensional table holds each emoticon's text, encoded the same
            // way as the line, so no entity such as the one for an apostrophe or quote can be
            // split by an image swap.
            for (int i = 0; i < ChatConst.webemoticons.GetLength(0); i++)
            {
                Assert.DoesNotContain(System.Web.HttpUtility.HtmlEncode(ChatConst.webemoticons[i, 0]), text);
            }
        }
    }
}
