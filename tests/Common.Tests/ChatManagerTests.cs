/*
 * Tests ChatManager against a loopback TCP listener and the shared web fixture. The constructor
 * serves a server list whose three managers all use the listener's port, loads it with
 * GetChatManagers and keeps the manager FindActiveChatManager picks. Each test then scripts the
 * listener's reply to the next request ending in "</req>". The tests cover which manager is
 * picked, what authentication sends, how a reply fills a SysPerformer, a refused login's error
 * text and the port a start-chat-server reply gives.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Common.Chat;
using Common.Util;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// Joining this collection hands the constructor the one LoopbackFixture shared by all its
    /// classes, and xUnit runs those classes one at a time rather than in parallel.
    /// </summary>
    [Collection("Loopback")]
    public class ChatManagerTests : IDisposable
    {
        /// <summary>
        /// Every server entry's xml_port is this listener's port, so whichever manager is picked
        /// sends its requests here; the listener is disposed after each test.
        /// </summary>
        private readonly TcpStandIn manager = new TcpStandIn();
        private readonly ChatManager found;

        // Three clusters of one manager each; the one that is down has the lowest score.
        public ChatManagerTests(LoopbackFixture fixture)
        {
            string servers = "";
            // Each triple gives the location and server id, manager_status and score; the third
            // server has the lowest score, 1, but status 0, so the pick should fall to id 2 with
            // score 3 and not to id 1 with score 5.
            foreach (int[] server in new[] { new[] { 1, 1, 5 }, new[] { 2, 1, 3 }, new[] { 3, 0, 1 } })
                servers += "<cluster location_id=\"" + server[0] + "\" location_name=\"L\"><server id=\"" + server[0] + "\" public_name=\"127.0.0.1\" private_name=\"cm\" manager_status=\"" + server[1]
                    + "\" xml_port=\"" + manager.Port + "\" data_port=\"1\" browser_port=\"1\" status=\"1\" score=\"" + server[2] + "\"/></cluster>";
            // Sets the reply for the server_scoring path that the fixture's web-service list
            // points to, before GetChatManagers reads the server list.
            fixture.Web.Replies["/server_scoring"] = "<servers>" + servers + "</servers>";
            List<ChatManager> managers;
            Assert.True(ChatManager.GetChatManagers(42, out managers));
            Assert.Equal(3, managers.Count);
            Assert.True(ChatManager.FindActiveChatManager(managers, out found));
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        [Fact]
        public void ActiveManagerWithTheLowestScoreIsPicked()
        {
            Assert.Equal(2, found.ID);
            Assert.Equal(3, found.Score);
        }

        [Fact]
        public void AuthenticationSendsTheCredentialsAndFillsThePerformer()
        {
            // The reply carries each user attribute and the legal name that the asserts below
            // expect to find back on the returned performer.
            manager.Answer("</req>", request => "<resp id=\"1\" cmd=\"1\" success=\"true\"><user id=\"77\" name=\"Anna\" siteType=\"adult\" limboDuration=\"30\" webserviceKey=\"wk\"/>"
                + "<legalInfo><modelInfo name=\"Anna Smith\" born=\"1990-01-01\"/></legalInfo></resp>");
            SysPerformer performer = found.AuthenticatePerformer("anna", "secret");

            string request;
            Assert.True(manager.Requests.TryDequeue(out request));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            XmlElement user = (XmlElement)doc.SelectSingleNode("req/user");
            Assert.Equal("anna", user.GetAttribute("username"));
            Assert.Equal("2", user.GetAttribute("pwEnc"));
            // The password is not sent as typed: pw must equal Crypt.MD5MixEncrypt of it under the
            // given key string, and pwEnc must be "2".
            Assert.Equal(Crypt.MD5MixEncrypt("secret", "<md5-mix-key>"), user.GetAttribute("pw"));

            Assert.NotNull(performer);
            Assert.Equal(77, performer.Id);
            Assert.Equal("Anna", performer.Name);
            Assert.Equal(SysPerformer.PERFORMER_SITE_TYPE.ADULT, performer.SiteType);
            Assert.Equal(30, performer.LimboDuration);
            Assert.Equal("wk", performer.WebserviceKey);
            Assert.Equal("Anna Smith", ((SysPerformer.LegalInfo)Assert.Single(performer.LegalInfoList)).legalName);
        }

        [Fact]
        public void RefusedAuthenticationGivesTheErrorText()
        {
            // With success="false", AuthenticatePerformer gives null and the reply's errText must
            // surface through ErrorMessage.
            manager.Answer("</req>", request => "<resp id=\"1\" cmd=\"1\" success=\"false\" errText=\"Wrong password\" errCode=\"3\"/>");
            Assert.Null(found.AuthenticatePerformer("anna", "bad"));
            Assert.Equal("Wrong password", found.ErrorMessage);
        }

        [Fact]
        public void StartChatServerReturnsPort1()
        {
            manager.Answer("</req>", request => "<resp id=\"2\" cmd=\"2\" success=\"true\"><server port1=\"6100\" port2=\"6101\"/></resp>");
            int sendPort, recvPort;
            Assert.True(found.StartChatServer(new SysPerformer(77, "anna", "secret"), 11, "egress-1", "ingest-1", 640, 480, 1, "live", false, out sendPort, out recvPort));
            // The reply names port1 6100 and port2 6101, and only the send port is checked, which
            // must take port1.
            Assert.Equal(6100, sendPort);
        }
    }
}
