/*
 * Tests the Kiiroo client against a fake device service on localhost:6969. The first test answers
 * /status with a connected device and checks that the client then posts a createroom request
 * carrying its token and the call code P42N0 for id 42. The second makes each status reply slow
 * and checks that polls started by Init never run at the same time. Both tests use Kiiroo's static
 * state and call Stop before they assert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Performer_Application_v5.x;
using Xunit;

namespace PerformerApplication.Tests
{
    public class KiirooTests
    {
        /// <summary>A stand-in of the local device service on its fixed port; each request is handled on its own thread.</summary>
        private static HttpListener Serve(Func<string, string, string> reply)
        {
            // The listener is started before the accept thread exists, so requests sent right
            // after Serve returns are not refused.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:6969/");
            listener.Start();
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives. Once the listener is stopped
                        // it throws, and the catch below ends the loop.
                        HttpListenerContext ctx = listener.GetContext();
                        new Thread(() =>
                        {
                            // The whole body is read and passed with the path to the reply
                            // delegate, which can both record the request and choose the answer.
                            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply(ctx.Request.Url.AbsolutePath, body));
                            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            ctx.Response.Close();
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            });
            // A background thread cannot keep the test process alive while it is blocked in
            // GetContext.
            server.IsBackground = true;
            server.Start();
            return listener;
        }

        [Fact]
        public void StatusCreatesTheRoomOnceADeviceIsConnected()
        {
            var posted = new List<string>();
            using (HttpListener listener = Serve((path, body) =>
            {
                // Handlers run on separate threads, so the list is locked both here and when the
                // test reads it.
                lock (posted) posted.Add(path + "?" + body);
                return path == "/status"
                    ? "{\"uienabled\":\"False\",\"connectedDeviceName\":\"Onyx\",\"localDevice\":\"connected\"}"
                    : "{\"status\":\"Finding room...\"}";
            }))
            {
                Assert.True(Kiiroo.Init(42));
                Assert.True(Kiiroo.Status());
                Kiiroo.Stop();
                Assert.Equal("Onyx", Kiiroo.ConnectedDeviceName);
                // The createroom body is form-style text: the token as authCode and P42N0 as
                // callCode.
                lock (posted) Assert.Contains("/createroom?authCode=" + Kiiroo.Token + "&callCode=P42N0", posted);
                listener.Stop();
            }
        }

        [Fact]
        public void SlowStatusPollsDoNotOverlap()
        {
            // active counts status requests being served at this moment, and most keeps the
            // highest count seen.
            int active = 0, most = 0;
            object gate = new object();
            using (HttpListener listener = Serve((path, body) =>
            {
                if (path != "/status")
                    return "{}";
                int now = Interlocked.Increment(ref active);
                lock (gate) most = Math.Max(most, now);
                // Each poll takes 1.5 seconds. If a second poll were sent before the first reply
                // came back, active would reach 2 and most would record it.
                Thread.Sleep(1500);
                Interlocked.Decrement(ref active);
                return "{\"uienabled\":\"False\",\"connectedDeviceName\":\"\"}";
            }))
            {
                Assert.True(Kiiroo.Init(42));
                Thread.Sleep(3000);
                Kiiroo.Stop();
                // Waits up to 3 seconds for a poll still in flight to finish, so the assert sees
                // the final peak.
                SpinWait.SpinUntil(() => active == 0, 3000);
                Assert.Equal(1, most);
                listener.Stop();
            }
        }
    }
}
