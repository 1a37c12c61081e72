using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Common.Chat;
using Common.Net;
using Xunit;

namespace Common.Tests
{
    [Collection("Loopback")]
    public class WebServicesTests
    {
        private readonly WebStandIn web;

        public WebServicesTests(LoopbackFixture fixture)
        {
            web = fixture.Web;
        }

        [Fact]
        public void InitializeFailsWhenTheMasterListIsUnreachable()
        {
            // TestMasterUrl is static, so it is restored in finally even when an assert fails;
            // otherwise later tests would point at a dead address.
            string master = WebServices.TestMasterUrl;
            try
            {
                // A free port has nothing listening on it, so the master list cannot be fetched.
                WebServices.TestMasterUrl = "http://127.0.0.1:" + Loopback.FreePort() + "/pa.php";
                Assert.False(WebServices.Initialize());
            }
            finally
            {
                WebServices.TestMasterUrl = master;
            }
            // Initialize succeeding again after the restore shows that the failure came only from
            // the address.
            Assert.True(WebServices.Initialize());
        }

        [Fact]
        public void VersionInfoIsParsed()
        {
            // The version element's attributes map to fields: cutoff "1" becomes true and
            // cutoff_date is parsed into a date. The location value and warning_text fill url and
            // warningText.
            web.Replies["/version_control"] = "<version_control><performer_app><version value=\"5.3.0\" cutoff=\"1\" cutoff_date=\"2030-01-02\" min_value=\"5.0.0\" latest_value=\"5.4.0\"/>"
                + "<location value=\"http://127.0.0.1/setup.exe\"/><warning_text>Please update</warning_text></performer_app></version_control>";
            WebServices.WebVersion version;
            Assert.True(WebServices.GetWebVersionInfo(out version));
            Assert.Equal("5.3.0", version.version);
            Assert.True(version.cutoff);
            Assert.Equal(new DateTime(2030, 1, 2), version.cutoffDate);
            Assert.Equal("5.0.0", version.minVersion);
            Assert.Equal("5.4.0", version.latestVersion);
            Assert.Equal("http://127.0.0.1/setup.exe", version.url);
            Assert.Equal("Please update", version.warningText);
        }

        [Fact]
        public void LoginTypesComeInTheirGroups()
        {
            // The second group has no display_rates, and the second Standard type has
            // enabled="false", which should come through as false.
            web.Replies["/login_types"] = "<login_groups><group name=\"Standard\" display_rates=\"1\"><login_types>"
                + "<type group_id=\"1\" id=\"11\" title=\"Open\"/><type group_id=\"1\" id=\"12\" title=\"Busy\" enabled=\"false\"/>"
                + "</login_types></group><group name=\"Party\"><login_types><type group_id=\"5\" id=\"5\" title=\"Party Chat\"/></login_types></group></login_groups>";
            ArrayList groups;
            Assert.True(WebServices.GetWebLoginTypes(42, "k", out groups));
            Assert.Equal(2, groups.Count);
            WebServices.LoginGroupInfo standard = (WebServices.LoginGroupInfo)groups[0];
            Assert.Equal("Standard", standard.name);
            Assert.Equal(1, standard.displayRates);
            WebServices.LoginTypeInfo busy = (WebServices.LoginTypeInfo)standard.types[1];
            Assert.Equal(12, busy.id);
            // The group_id attribute is stored as the performer login group enum, so "1" becomes
            // group 1.
            Assert.Equal((SysPerformer.PERFORMER_LOGIN_GROUP)1, busy.groupId);
            Assert.Equal("Busy", busy.typeText);
            Assert.False(busy.enabled);
            Assert.Equal(5, ((WebServices.LoginTypeInfo)((WebServices.LoginGroupInfo)groups[1]).types[0]).id);
        }

        [Fact]
        public void QuickMessagesLoadAndSave()
        {
            web.Replies["/quick_messages"] = "<quick_messages><success>true</success>"
                + "<quick_message index=\"2\"><desc>Hi</desc><message>Hello+there%21</message></quick_message></quick_messages>";
            // The array is passed by ref and filled in place. The reply's index "2" lands in slot
            // 1, so indexes in the reply start at 1.
            SysPerformer.QuickMessage[] messages = new SysPerformer.QuickMessage[10];
            string error;
            Assert.True(WebServices.LoadQuickMessages(42, "k", ref messages, out error));
            Assert.Equal("Hi", messages[1].desc);
            // The message text is URL-decoded, so '+' turns into a space and %21 into '!'.
            Assert.Equal("Hello there!", messages[1].message);

            // The '&' and '%' in desc and message must arrive in the form unchanged, so the values
            // survive encoding on the way out.
            Assert.True(WebServices.SaveQuickMessage(42, 3, "Bye & thanks", "See you, 100% sure", "k", out error));
            // Last gives the form values of the most recent request to that path.
            NameValueCollection sent = web.Last("/quick_messages");
            Assert.Equal("set", sent["a"]);
            Assert.Equal("3", sent["index"]);
            Assert.Equal("Bye & thanks", sent["desc"]);
            Assert.Equal("See you, 100% sure", sent["message"]);
        }

        [Fact]
        public void UnagreedTermsGiveTheMessageAndLink()
        {
            web.Replies["/terms_verify"] = "<verify_terms_response><success>false</success><message>Sign the new terms</message>"
                + "<link>http://127.0.0.1/terms</link></verify_terms_response>";
            string message, link;
            // With success false, the call returns false and passes back the message and link from
            // the reply.
            Assert.False(WebServices.VerifyWebLogonAgreements(42, "k", out message, out link));
            Assert.Equal("Sign the new terms", message);
            Assert.Equal("http://127.0.0.1/terms", link);
        }

        [Fact]
        public void BroadcastRulesAreListed()
        {
            web.Replies["/broadcaster_rules"] = "<broadcasting_rules><rule>Stay on cam</rule><rule>No phones</rule></broadcasting_rules>";
            ArrayList rules;
            Assert.True(WebServices.GetWebBroadcastRules(42, out rules));
            // The rule texts come back in document order.
            Assert.Equal(new[] { "Stay on cam", "No phones" }, rules.ToArray());
        }

        [Fact]
        public void ManagersAreReadFromServerScoring()
        {
            // public_name is an IP literal here, and it is parsed into publicIP. The cluster's
            // location_id becomes LocationID, and each server element becomes one ManagerData held
            // by its cluster.
            web.Replies["/server_scoring"] = "<servers><cluster location_id=\"7\" location_name=\"Here\">"
                + "<server id=\"3\" public_name=\"127.0.0.1\" private_name=\"cm3\" manager_status=\"1\" xml_port=\"5001\" data_port=\"5002\" browser_port=\"5003\" status=\"1\" score=\"9\"/>"
                + "</cluster></servers>";
            List<ServerCluster> clusters;
            Assert.True(WebServices.GetManagers("chat", 42, out clusters));
            Assert.Equal(7, Assert.Single(clusters).LocationID);
            WebServices.ManagerData data = (WebServices.ManagerData)Assert.Single(clusters[0]);
            Assert.Equal(IPAddress.Loopback, data.publicIP);
            Assert.Equal(1, data.managerStatus);
            Assert.Equal(new[] { 3, 5001, 5002, 5003, 9 }, new[] { data.id, data.xmlPort, data.dataPort, data.browserPort, data.score });
            // The server type argument is sent as the server_type form field.
            Assert.Equal("chat", web.Last("/server_scoring")["server_type"]);
        }

        [Fact]
        public void ABRServersAreAssigned()
        {
            web.Replies["/server_assignment"] = "<location><ingest>ingest-7</ingest><egress>egress-9</egress></location>";
            string ingest, egress;
            // The texts of the ingest and egress elements are returned as they stand.
            Assert.True(WebServices.GetABRServers(42, 800, "", "", out ingest, out egress));
            Assert.Equal("ingest-7", ingest);
            Assert.Equal("egress-9", egress);
        }

        [Fact]
        public void NotesAreListedAndSaved()
        {
            web.Replies["/users"] = "<customer_profile><success>true</success>"
                + "<all_customers_with_notes><customer>alice</customer><customer>bob</customer></all_customers_with_notes></customer_profile>";
            ArrayList customers;
            string error;
            Assert.True(WebServices.GetModelNotes(42, "k", out customers, out error));
            Assert.Equal(new[] { "alice", "bob" }, customers.ToArray());

            // A note containing '&' must reach the form intact, sent with the save_note action.
            Assert.True(WebServices.SaveNote(42, 7, "Bob", "Likes jazz & blues", "k", out error));
            NameValueCollection sent = web.Last("/users");
            Assert.Equal("save_note", sent["a"]);
            Assert.Equal("Likes jazz & blues", sent["note"]);
        }

        [Fact]
        public void MessageIsSentToTheUser()
        {
            web.Replies["/messages"] = "<messages><success>true</success></messages>";
            // The performer's webservice key is set through the initializer before the message is
            // sent.
            SysPerformer performer = new SysPerformer(42, "anna", "pw") { WebserviceKey = "k" };
            SysCustomer customer = SysCustomer.CreateCustomer("bob", "Bob", "7", false, false, false, false, "1", "1", 7, false, false);
            Assert.True(WebServices.SendMessage(performer, customer, "Hello", "See you tonight"));
            NameValueCollection sent = web.Last("/messages");
            Assert.Equal("send-message", sent["a"]);
            Assert.Equal("Hello", sent["subject"]);
            Assert.Equal("See you tonight", sent["message"]);
        }
    }
}
