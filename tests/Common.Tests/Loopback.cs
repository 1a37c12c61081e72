/*
 * Loopback servers for the tests. WebStandIn is an HttpListener on a free port that answers each
 * path with a set reply and records each request's parsed arguments. TcpStandIn is a TcpListener
 * whose Answer thread reads each request up to an end marker, records it and writes a scripted
 * reply. Both stop themselves by timer so that a stuck test cannot keep them open.
 * LoopbackFixture, shared by the "Loopback" collection, points the library's global settings at
 * one WebStandIn, setting its master reply before calling WebServices.Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Common.Chat;
using Common.Util;
using Xunit;

namespace Common.Tests
{
    /// <summary>An HTTP stand-in on 127.0.0.1 answering each path with a set reply; it stops by itself.</summary>
    public sealed class WebStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Timer stopTimer;
        /// <summary>
        /// HttpListener needs a concrete port in its prefix, so one is taken from FreePort.
        /// </summary>
        public readonly string BaseUrl = "http://127.0.0.1:" + Loopback.FreePort() + "/";
        public readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentQueue<Tuple<string, NameValueCollection>> requests = new ConcurrentQueue<Tuple<string, NameValueCollection>>();

        public WebStandIn(int lifetimeMs)
        {
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // A one-shot timer, since the period is Infinite, disposes the listener once
            // lifetimeMs has passed.
            stopTimer = new Timer(_ => Dispose(), null, lifetimeMs, Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, and that ends this serving
                // thread.
                try { context = listener.GetContext(); } catch { return; }
                HttpListenerRequest request = context.Request;
                // A POST body is parsed as the arguments; without a body the query string is used,
                // minus its leading "?".
                string args = request.HasEntityBody ? new StreamReader(request.InputStream).ReadToEnd() : request.Url.Query.TrimStart('?');
                requests.Enqueue(Tuple.Create(request.Url.AbsolutePath, HttpUtility.ParseQueryString(args)));
                string reply;
                // The request is recorded even when its path has no reply; such a path gets 404
                // and an empty body.
                context.Response.StatusCode = Replies.TryGetValue(request.Url.AbsolutePath, out reply) ? 200 : 404;
                byte[] body = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>The arguments (query or form body) of the last request to the path that matches, waiting up to 5 s for one.</summary>
        public NameValueCollection Last(string path, Func<NameValueCollection, bool> match = null)
        {
            // Up to 50 passes with 100 ms between them, about 5 s in all; each pass scans the
            // whole queue and keeps the last match, so the newest matching request wins.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                NameValueCollection found = null;
                foreach (Tuple<string, NameValueCollection> request in requests)
                    if (request.Item1 == path && (match == null || match(request.Item2)))
                        found = request.Item2;
                if (found != null)
                    return found;
            }
            return null;
        }

        public void Dispose()
        {
            // Both the timer and the fixture call this, so the listener is closed only while it
            // still listens.
            stopTimer?.Dispose();
            if (listener.IsListening)
                listener.Close();
        }
    }

    /// <summary>A TCP stand-in on 127.0.0.1; it stops by itself after its lifetime.</summary>
    public sealed class TcpStandIn : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Timer stopTimer;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>How many answered connections the client closed within 5 s.</summary>
        public int ClosedByClient;

        /// <summary>
        /// Port 0 lets the system pick a free port, which Port then reports; the listener stops
        /// itself after 20 s by default.
        /// </summary>
        public TcpStandIn(int port = 0, int lifetimeMs = 20000)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            stopTimer = new Timer(_ => Dispose(), null, lifetimeMs, Timeout.Infinite);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>Takes the next connection, waiting up to 5 s.</summary>
        public Socket Accept()
        {
            // Pending is polled for up to 5 s so AcceptSocket never blocks for good; when nothing
            // arrives, the failed assert throws.
            Assert.True(listener.Pending() || SpinWait.SpinUntil(listener.Pending, 5000), "no connection");
            Socket socket = listener.AcceptSocket();
            // A silent client makes Receive throw after 5 s instead of hanging.
            socket.ReceiveTimeout = 5000;
            return socket;
        }

        /// <summary>For each connection: reads text up to endMarker, keeps it in Requests, writes reply(request) and waits for the client to close.</summary>
        public void Answer(string endMarker, Func<string, string> reply)
        {
            // Connections are served one after another on a background thread; any exception, such
            // as no connection within 5 s, a receive timeout or a stopped listener, ends the
            // thread quietly.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (Socket socket = Accept())
                        {
                            string request = "";
                            byte[] buffer = new byte[65536];
                            // Chunks are joined before each check, so a marker split across two
                            // reads is still found.
                            while (!request.Contains(endMarker))
                                request += Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
                            Requests.Enqueue(request);
                            socket.Send(Encoding.UTF8.GetBytes(reply(request)));
                            // Shutting down the send side ends the reply for the client. Receive
                            // then returns 0 only when the client closes; if the client keeps the
                            // connection open for 5 s, the timeout throws and ends the whole
                            // answer loop.
                            socket.Shutdown(SocketShutdown.Send);
                            if (socket.Receive(buffer) == 0)
                                Interlocked.Increment(ref ClosedByClient);
                        }
                    }
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopTimer.Dispose();
            listener.Stop();
        }
    }

    /// <summary>Points the library's web services and error reports at one loopback web stand-in.</summary>
    public sealed class LoopbackFixture : IDisposable
    {
        /// <summary>
        /// The 180 s lifetime covers the whole collection run, not just one test.
        /// </summary>
        public readonly WebStandIn Web = new WebStandIn(180000);

        public LoopbackFixture()
        {
            ChatUtil.AppTag = "performer_app";
            ChatUtil.AppVersion = "5.2.0";
            ServerErrorReporter.BaseUrl = Web.BaseUrl.TrimEnd('/');
            // Each service name maps to a path of the same name on the listener, so a test serves
            // a service by setting Replies["/name"], as ChatManagerTests does for server_scoring.
            string list = "";
            foreach (string name in new[] { "version_control", "terms_verify", "server_scoring", "login_types", "quick_messages", "messages", "users", "broadcaster_rules", "server_assignment" })
                list += "<" + name + ">" + Web.BaseUrl + name + "</" + name + ">";
            Web.Replies["/pa.php"] = "<webservices>" + list + "</webservices>";
            // The /pa.php reply and the master URL are both set before Initialize is called, so
            // that it can reach them.
            WebServices.TestMasterUrl = Web.BaseUrl + "pa.php";
            WebServices.Initialize();
        }

        public void Dispose()
        {
            Web.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one LoopbackFixture for every class in this collection and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("Loopback")]
    public class LoopbackCollection : ICollectionFixture<LoopbackFixture>
    {
    }

    public static class Loopback
    {
        public static int FreePort()
        {
            // Binding port 0 lets the system choose an unused port; the probe is stopped so the
            // caller can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
