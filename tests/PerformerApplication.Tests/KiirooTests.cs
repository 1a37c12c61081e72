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
        [Fact]
        public void StatusCreatesTheRoomOnceADeviceIsConnected()
        {
            var posted = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://localhost:6969/");
                listener.Start();
                var server = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext ctx = listener.GetContext();
                            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                            string path = ctx.Request.Url.AbsolutePath;
                            lock (posted) posted.Add(path + "?" + body);
                            string reply = path == "/status"
                                ? "{\"uienabled\":\"False\",\"connectedDeviceName\":\"Onyx\",\"localDevice\":\"connected\"}"
                                : "{\"status\":\"Finding room...\"}";
                            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception) { }
                });
                server.IsBackground = true;
                server.Start();

                Assert.True(Kiiroo.Init(42));
                Assert.True(Kiiroo.Status());
                Kiiroo.Stop();
                Assert.Equal("Onyx", Kiiroo.ConnectedDeviceName);
                lock (posted) Assert.Contains("/createroom?authCode=" + Kiiroo.Token + "&callCode=P42N0", posted);
                listener.Stop();
            }
        }
    }
}
