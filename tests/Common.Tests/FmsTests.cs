/*
 * Tests FMS against TCP listeners. The first test has one listener answer both a ping and a stats
 * request, telling them apart by the request text, then checks the request format and each parsed
 * stats field. The second listens on the fixed port 52222 that the speed and latency tests use,
 * checks the computed upload speed and that FMS closes both connections.
 */
using System;
using System.Net;
using System.Threading;
using Common.Chat;
using Xunit;

namespace Common.Tests
{
    [Collection("Loopback")]
    public class FmsTests
    {
        [Fact]
        public void RelayPingAndStatsAreParsed()
        {
            using (TcpStandIn relay = new TcpStandIn())
            {
                // Both requests come to the same listener, so a request holding
                // <command>ping</command> gets the start time and every other request gets the
                // stream stats.
                relay.Answer("</message>", request => request.Contains("<command>ping</command>")
                    ? "<streams><stream><success>true</success><started>1234</started></stream></streams>"
                    : "<streams><stream><name>42-127.0.0.1</name><success>true</success><num_clients>3</num_clients><broadcaster>"
                        + "<custom_data><model_id>42</model_id><fps>25</fps><model_name>Anna</model_name></custom_data>"
                        + "<fms><bytes_in>5000</bytes_in><ping_rtt>12</ping_rtt></fms></broadcaster></stream></streams>");
                FMS fms = new FMS(IPAddress.Loopback, 1, relay.Port, "127.0.0.1");

                long started;
                Assert.True(fms.PingFmsRelay(42, out started));
                Assert.Equal(1234, started);
                string request;
                Assert.True(relay.Requests.TryDequeue(out request));
                // The stream name joins the model id and the address given to FMS with a dash.
                Assert.Equal("<message><command>ping</command><stream_name>42-127.0.0.1</stream_name></message>", request);

                FMS.StreamStats stats = new FMS.StreamStats();
                Assert.True(fms.GetStatsFromFmsRelay(42, ref stats));
                Assert.True(stats.success);
                Assert.Equal("42-127.0.0.1", stats.streamName);
                // Four parsed integers are compared at once: clients, model id, frame rate and
                // ping round-trip time.
                Assert.Equal(new[] { 3, 42, 25, 12 }, new[] { stats.clients, stats.model_id, stats.fps, stats.ping_rtt });
                Assert.Equal("Anna", stats.model_name);
                Assert.Equal(5000, stats.bytes_in);
            }
        }

        [Fact]
        public void SpeedAndLatencyTestsReadTheReplyOnPort52222()
        {
            using (TcpStandIn tester = new TcpStandIn(52222))
            {
                // Both the upload and the latency request end with ",XXXX", and both get the same
                // reply.
                tester.Answer(",XXXX", request => "250,XXXX");
                FMS fms = new FMS(IPAddress.Loopback, 1, 1, "127.0.0.1");

                // The reply's leading 250 enters as 0.25, so 1000 bytes give 1000 * 8 / 1024 /
                // 0.25 = 31.25.
                Assert.Equal(1000 * 8.0 / 1024.0 / 0.25, fms.UploadSpeedTest(1000));
                Assert.True(fms.LatencyTest() >= 0);
                string upload;
                Assert.True(tester.Requests.TryDequeue(out upload));
                // The upload is 1000 bytes of 0x01 followed by the ",XXXX" marker that the
                // listener reads up to.
                Assert.Equal(new string('\x01', 1000) + ",XXXX", upload);
                // Both connections, the upload and the latency test, must be closed by FMS after
                // it reads the reply; the count is polled for up to 5 s because the listener
                // thread updates it.
                Assert.True(SpinWait.SpinUntil(() => tester.ClosedByClient == 2, 5000), "connection left open");
            }
        }
    }
}
