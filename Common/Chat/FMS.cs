/*
 * Represents one FMS server and runs cluster selection, speed and latency probes, and relay
 * commands against it. GetOriginFms fetches the cluster list from the web service. GetBestCluster
 * takes each cluster's best manager from GetBestManagerInCluster, times it through
 * TestConnectivity (which runs UploadSpeedTest), posts the latencies back and keeps the lowest
 * returned score. GetFirstManagerInCluster then builds an FMS for the chosen cluster. The static
 * test-FMS switch is shared by every caller and overrides all selection. PingFmsRelay and
 * GetStatsFromFmsRelay both go through SendToFmsRelay and parse its XML reply; failure text is
 * left in the inherited errorMessage.
 */
using System;
using System.Xml;
using System.Web;
using System.Net;
using System.Collections;
using System.Globalization;
using Common.Net;
using Common.Util;

namespace Common.Chat
{
    /// <summary>
    /// An FMS server and the tests and relay commands run against it
    /// </summary>
    public class FMS : Server
    {
        #region Private/Protected member variables

        /// <summary>
        /// Timeout passed to every Connect call in this class; its unit is whatever the base
        /// Connect expects.
        /// </summary>
        private const int TIMEOUT_STANDARD = 5000000;
        private int id = 0;
        /// <summary>
        /// Port used only by SendToFmsRelay for relay commands; the speed and latency probes use
        /// other ports.
        /// </summary>
        private int browserPort = 0; // fms_browser
        private int status = 0; // 0 - Offline, 1 - Active
        private int score = 0;
        private bool running = false;
        private string privateName = "";
        private string publicName = "";
        /// <summary>
        /// Built once in the constructor from publicName, so the log prefixes keep the name given
        /// at construction even if PublicName is changed later.
        /// </summary>
        private string errHeader;
        private string logHeader;

        /// <summary>
        /// Static and shared by all instances: while true, GetBestManagerInCluster ignores score
        /// and status and accepts only the manager whose publicName equals testFMS.
        /// </summary>
        private static bool useTestFMS = false;
        private static string testFMS = "";

        #endregion

        #region Public Properties/Methods

        /// <summary>
        /// Result holder filled by GetStatsFromFmsRelay; it is passed by ref, so only fields whose
        /// section is present in the reply are written.
        /// </summary>
        public struct StreamStats
        {
            /// <summary>
            /// command and error are not written by GetStatsFromFmsRelay and keep whatever the
            /// caller stored.
            /// </summary>
            public string command;
            public string streamName;
            public bool success;
            public string error;

            /// <summary>
            /// Fields from clients down to audio_enabled come from the broadcaster/custom_data
            /// element of the relay reply (clients comes from num_clients on the stream itself).
            /// </summary>
            public int clients;
            public int model_id;
            public int fps;
            public int current_fps;
            public string model_name;
            public int image_quality;
            public string audio_device;
            public string video_device;
            public int width;
            public int height;
            public long time_started;
            public int disconnects;
            public bool audio_enabled;

            /// <summary>
            /// Fields from client_id down to bw_in come from the broadcaster/fms element of the
            /// relay reply.
            /// </summary>
            public long client_id;
            public long bytes_in;
            public long bytes_out;
            public long msg_in;
            public long msg_out;
            public long msg_dropped;
            public int ping_rtt;
            public long bw_out;
            public long bw_in;
        }

        /// <summary>
        /// Setting this affects every later selection call in the process, because the backing
        /// field is static.
        /// </summary>
        public static bool UseTestFMS
        {
            get { return useTestFMS; }
            set { useTestFMS = value; }
        }

        public static string TestFMS
        {
            get { return testFMS; }
            set { testFMS = value; }
        }

        public string PublicName
        {
            get { return publicName; }
            set { publicName = value; }
        }

        /// <summary>
        /// Constructor initializing an instance with hostname and port
        /// </summary>
        /// <param name="hostIP">An IP/hostname to connect to</param>
        /// <param name="port">Which port to connect to</param>
        public FMS(IPAddress hostIP, int port, int browserPort, string publicName)
            : base(hostIP, port)
        {
            this.publicName = publicName;
            this.browserPort = browserPort;
            // For a publicName of "edge1" the log prefix becomes "FMS edge1: " and the error
            // prefix becomes "ERR FMS edge1: ".
            this.logHeader = "FMS " + publicName + ": ";
            this.errHeader = "ERR " + this.logHeader;
        }

        /// <summary>
        /// Constructor initializing an instance with hostname and port
        /// </summary>
        /// <param name="fmsInfo">FMS-data</param>
        public FMS(WebServices.ManagerData fmsInfo)
            : this(fmsInfo.publicIP, fmsInfo.dataPort, fmsInfo.browserPort, fmsInfo.publicName)
        {
            this.id = fmsInfo.id;
            this.privateName = fmsInfo.privateName;
            // managerStatus 1 marks the manager as running, which is the same test
            // GetBestManagerInCluster applies when choosing.
            this.running = fmsInfo.managerStatus == 1;
            this.status = fmsInfo.status;
            this.score = fmsInfo.score;
        }

        /// <summary>
        /// Queries the webserver to get a hashlist of Clusters. Each has a number of FMSs attached to it.
        /// </summary>
        /// <returns>managers</returns>
        public static bool GetOriginFms(int performerId, out ArrayList managers, string dontUse = "")
        {
            // The same service type "flash-origin" is later passed to GetWebLocationScore. dontUse
            // is forwarded unchanged to the web service.
            return WebServices.GetManagers("flash-origin", performerId, out managers, dontUse);
        }

        /// <summary>
        /// Gets the best FMS found in the given cluster of the managerArray
        /// </summary>
        /// <param name='managerArray'>
        /// A webservice-packaged structure containing FMS-cluster data (having a number of FMSses pointed to)
        /// </param>
        /// <param name='clusterId'>
        /// Only the best FMS within the specified cluster will be returned.
        /// </param>
        public static FMS GetFirstManagerInCluster(ArrayList managerArray, int clusterId)
        {
            // Stays null when the list is null, no cluster has the given LocationID, or that
            // cluster has no eligible manager.
            FMS ret = null;

            if (managerArray != null)
            {
                // Locking SyncRoot keeps the list from being enumerated while other code that
                // locks the same SyncRoot changes it.
                lock (managerArray.SyncRoot)
                {
                    foreach (ServerCluster cluster in managerArray)
                    {
                        if (cluster.LocationID == clusterId)
                        {
                            WebServices.ManagerData bestManager = GetBestManagerInCluster(cluster);
                            // A null publicName is how callers detect that GetBestManagerInCluster
                            // found no eligible manager. If several clusters share the LocationID,
                            // the search moves on to the next one.
                            if (bestManager.publicName != null)
                            {
                                ret = new FMS(bestManager);
                                break;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        private static WebServices.ManagerData GetBestManagerInCluster(ServerCluster cluster)
        {
            // Starts as a blank record; if nothing qualifies it is returned as-is, and callers
            // read its null publicName as "none found".
            WebServices.ManagerData bestManager = new WebServices.ManagerData();
            bestManager.status = 0;
            // Lower score is better, so the minimum starts at int.MaxValue and any real score
            // replaces it.
            int bestManagerScore = int.MaxValue;

            foreach (WebServices.ManagerData data in cluster)
            {
                // Are we running with a test FMS?
                if (useTestFMS)
                {
                    // In test mode the first manager whose name matches wins regardless of status
                    // or score. If none matches, the blank record comes back and the cluster is
                    // skipped.
                    if (data.publicName == testFMS)
                    {
                        bestManager = data;
                        break;
                    }

                    // Skips the normal scoring entirely while test mode is on.
                    continue;
                }

                // Both the manager and the server must be marked active (1). The strict < keeps
                // the first of equal scores: with scores 30, 10, 10 the first manager scored 10 is
                // chosen.
                if (data.managerStatus == 1 && data.status == 1 && data.score < bestManagerScore)
                {
                    bestManager = data;
                    bestManagerScore = data.score;
                }
            }

            return bestManager;
        }
        /// <summary>
        /// Returns the LocationID of the cluster the web service rates best after this host's
        /// latency probes, or -1 if the list is null, nothing could be probed, or no returned score
        /// is non-negative. errorText ends up holding the text from the last probe only, which is
        /// empty if the last probe succeeded.
        /// </summary>
        public static int GetBestCluster(int performerId, ArrayList managerArray, out string errorText)
        {
            // -1 is returned unchanged when no location is chosen.
            int bestLocationID = -1;
            long latency = 0, shortest_latency = long.MaxValue;
            string locationScoreString = "";
            errorText = "";
            if (managerArray != null)
            {
                // The lock is held for the whole loop, including every network probe and the web
                // service call, so other users of the same SyncRoot wait that long.
                lock (managerArray.SyncRoot)
                {
                    // Make locationScoreString; a formated string containing the connectivity score on all FMSes.
                    #region FMS loop
                    foreach (ServerCluster cluster in managerArray)
                    {
                        // Each cluster is represented only by its single best manager; other
                        // managers in it are never probed.
                        WebServices.ManagerData bestManager = GetBestManagerInCluster(cluster);
                        if (bestManager.publicName != null)
                        {
                            // Again: A test FMS means use this and this only!
                            if (useTestFMS && bestManager.publicName == testFMS)
                            {
                                // In test mode only the test FMS can be returned as a best
                                // manager, so this cluster is the first non-empty one. The score
                                // string is still empty here, so the web service is skipped and
                                // this LocationID is the result.
                                bestLocationID = cluster.LocationID;
                                break;
                            }

                            // Returns elapsed milliseconds, or -1 on failure; it also replaces
                            // errorText on every call.
                            latency = TestConnectivity(bestManager, out errorText);
                            // A failed probe is reported with code 607 and its cluster is left out
                            // of the score string, so the web service never rates it.
                            if (latency < 0)
                            {
                                ServerErrorReporter.ReportError(
                                    607,
                                    "model_id=" + performerId + "&server=" + bestManager.publicName +
                                    "&error_text=" + HttpUtility.UrlEncode(errorText)
                                );
                            }
                            else
                            {
                                // Builds a query-style list such as
                                // "location[3]=120&location[7]=95" for LocationIDs 3 and 7 with
                                // latencies 120 ms and 95 ms.
                                if (locationScoreString.Length > 0)
                                    locationScoreString += "&";
                                locationScoreString += "location[" + cluster.LocationID + "]=" + latency;
                            }
                        }
                    }
                    #endregion

                    // If no cluster could be probed, the web service is not called and -1 is
                    // returned.
                    if (locationScoreString.Length > 0)
                    {
                        WebServices.WebLocation[] webLocation;
                        // The scores come back from the web service, so the final choice rests on
                        // its ranking, not directly on the latencies measured here.
                        WebServices.GetWebLocationScore("flash-origin", performerId, locationScoreString, out webLocation);
                        if (webLocation != null)
                        {
                            for (int i = 0; i < webLocation.Length; i++)
                            {
                                ErrorManager.LogMessage(3, "FMS: LocationScore for " + webLocation[i].name + " (id " + webLocation[i].id + "): " + webLocation[i].score);
                                // Negative scores are skipped, and the strict < keeps the first of
                                // equal scores. For example, scores 40, -1 and 25 for ids 3, 5 and
                                // 7 give 7.
                                if (webLocation[i].score >= 0 && webLocation[i].score < shortest_latency)
                                {
                                    shortest_latency = webLocation[i].score;
                                    bestLocationID = webLocation[i].id;
                                }
                            }
                        }
                    }
                }
            }

            return bestLocationID;
        }
        /// <summary>
        /// Same selection as the overload above, and it also reports, through fmsFailed, the public
        /// name of the last manager whose probe failed, or "" if none failed.
        /// </summary>
        public static int GetBestCluster(int performerId, ArrayList managerArray, out string errorText, out string fmsFailed)
        {
            int bestLocationID = -1;
            long latency = 0, shortest_latency = long.MaxValue;

            String locationScoreString = "";
            errorText = "";
            fmsFailed = "";
            if (managerArray != null)
            {
                lock (managerArray.SyncRoot)
                {
                    // Make locationScoreString; a formated string containing the connectivity score on all FMSes.
                    #region FMS loop
                    foreach (ServerCluster cluster in managerArray)
                    {
                        WebServices.ManagerData bestManager = GetBestManagerInCluster(cluster);
                        if (bestManager.publicName != null)
                        {
                            // Again: A test FMS means use this and this only!
                            if (useTestFMS && bestManager.publicName == testFMS)
                            {
                                bestLocationID = cluster.LocationID;
                                break;
                            }

                            latency = TestConnectivity(bestManager, out errorText);
                            if (latency < 0)
                            {
                                // Overwritten on each failure, so only the last failing server's
                                // name survives.
                                fmsFailed = bestManager.publicName;
                                ServerErrorReporter.ReportError(
                                    607,
                                    "model_id=" + performerId + "&server=" + bestManager.publicName +
                                    "&error_text=" + HttpUtility.UrlEncode(errorText)
                                );
                            }
                            else
                            {
                                if (locationScoreString.Length > 0)
                                    locationScoreString += "&";
                                locationScoreString += "location[" + cluster.LocationID + "]=" + latency;
                            }
                        }
                    }
                    #endregion

                    // From here on the logic matches the first overload: the web service ranks the
                    // probed locations and the lowest non-negative score wins.
                    if (locationScoreString.Length > 0)
                    {
                        WebServices.WebLocation[] webLocation;
                        WebServices.GetWebLocationScore("flash-origin", performerId, locationScoreString, out webLocation);
                        if (webLocation != null)
                        {
                            for (int i = 0; i < webLocation.Length; i++)
                            {
                                ErrorManager.LogMessage(3, "FMS: LocationScore for " + webLocation[i].name + " (id " + webLocation[i].id + "): " + webLocation[i].score);
                                if (webLocation[i].score >= 0 && webLocation[i].score < shortest_latency)
                                {
                                    shortest_latency = webLocation[i].score;
                                    bestLocationID = webLocation[i].id;
                                }
                            }
                        }
                    }
                }
            }

            return bestLocationID;
        }

        /// <summary>
        /// Measures wall-clock time around a full UploadSpeedTest, including connect and
        /// disconnect, on a fresh FMS built from the manager record. Returns whole milliseconds, or
        /// -1 with errorText set on failure.
        /// </summary>
        private static long TestConnectivity(WebServices.ManagerData managerData, out string errorText)
        {
            FMS fms = new FMS(managerData);
            // DateTime.Now is taken before the probe, so the latency covers connection setup as
            // well as the data transfer.
            DateTime start = DateTime.Now;
            TimeSpan span;
            long latency = -1;
            errorText = "";

            bool speedtestSuccess = false;
            // The speed value returned is used only as a success flag; the latency is the elapsed
            // time measured here.
            if (fms.UploadSpeedTest(100000) != -1)
            {
                speedtestSuccess = true;
            }

            if (speedtestSuccess)
            {
                span = DateTime.Now - start;
                // Truncating to long drops sub-millisecond parts: 152.7 ms becomes 152.
                latency = (long)span.TotalMilliseconds;
                ErrorManager.LogMessage(3, "FMS: Speedtest to " + fms.publicName + ": " + latency + " ms   " + span.Ticks + " ticks");
            }
            else
            {
                errorText = "Speedtest to " + fms.publicName + " failed. " + fms.errorMessage;
                ErrorManager.LogMessage(2, "FMS: " + errorText);
            }

            return latency;
        }

        /// <summary>
        /// A speedtest between the FMS server and the model-site server. This test is a 2-way test, giving the two pieces of data: uploadspeed
        /// and download speed.
        /// </summary>
        /// <param name="bytesToUpload">How many bytes to upload to the given FMS server. 1000 bytes equals 8 kbits.</param>
        /// <param name="bytesToDownload">How many bytes to download from the given FMS server. 1000 bytes equals 8 kbits.</param>
        /// <returns></returns>
        public bool SpeedTest(int bytesToUpload, int bytesToDownload)
        {
            bool ret = false;
            // The key string tags this connection in the base class's Connect, Send, Receive and
            // Disconnect calls, so all four must use the same one.
            string speedTest = "SpeedTest_" + publicName;
            // The server is told the upload and download sizes first. For 1000 and 500 the message
            // contains <upload>1000</upload><download>500</download>.
            string messageBuffer = "<message><command>speedtest</command><upload>" + bytesToUpload + "</upload><download>" + bytesToDownload + "</download></message>";
            byte[] uploadData = new byte[bytesToUpload];
            byte[] downloadData = new byte[bytesToDownload];

            if (Connect(speedTest, connectPort, TIMEOUT_STANDARD) == false)
            {
                errorMessage = "SpeedTest failed, cannot Server.connect(). " + errorMessage;
            }
            else
            {
                if (Send(speedTest, messageBuffer) == false)
                {
                    errorMessage = "Cannot send speedtest command, communication problem with " + publicName + ". " + errorMessage;
                }
                else
                {
                    // Fills the payload with the repeating byte pattern 0, 1, ..., 255, 0, 1, ...
                    for (int i = 0; i < bytesToUpload; i++)
                    {
                        uploadData[i] = (byte)(i % 256);
                    }

                    if (Send(speedTest, uploadData) == false)
                    {
                        errorMessage = "Cannot send speedtest data, communication problem with " + publicName + ". " + errorMessage;
                    }
                    else
                    {
                        // With a download size of 0 the test succeeds as soon as the upload is
                        // sent, and nothing is read back.
                        if (bytesToDownload > 0)
                        {
                            for (int i = 0; i < bytesToDownload; i++)
                            {
                                downloadData[i] = 0;
                            }

                            // The downloadData array allocated above is replaced by the out
                            // argument here.
                            if (Receive(speedTest, bytesToDownload, out downloadData) == false)
                            {
                                errorMessage = "Cannot receive speedtest data, communication problem with " + publicName + ". " + errorMessage;
                            }
                            else
                            {
                                // Success requires exactly the requested number of bytes to come
                                // back.
                                if (downloadData.Length != bytesToDownload)
                                {
                                    errorMessage = "Failed speed test to " + publicName + ". Only received " + downloadData.Length + " bytes back while expecting " + bytesToDownload + ".";
                                }
                                else
                                {
                                    ret = true;
                                }
                            }
                        }
                        else
                        {
                            ret = true;
                        }
                    }
                }

                // Reached whenever Connect succeeded, so the connection is closed on every later
                // failure path as well.
                Disconnect(speedTest);
            }

            return ret;
        }

        /// <summary>
        /// A latency test between the FMS server and the model-site server.
        /// </summary>
        /// <returns>A double which equals the latency (ping) value. If -1 is returned, something failed under the test.</returns>
        public double LatencyTest()
        {
            bool ret = false;
            string speedTest = "LatencyTest_" + publicName;
            byte[] uploadData = new byte[1];
            string downloadData;
            // This marker is sent after the payload and also passed to Receive as its key. The
            // reply must then be at least 6 characters long and contain a comma.
            string downloadReceiveKey = ",XXXX";
            double latency = -1;

            // Uses a fixed port rather than connectPort; UploadSpeedTest connects to the same
            // port.
            if (Connect(speedTest, 52222, TIMEOUT_STANDARD) == false)
            {
                errorMessage = "SpeedTest failed, cannot Server.connect(). " + errorMessage;
            }
            else
            {
                for (int i = 0; i < 1; i++)
                {
                    uploadData[i] = 1;
                }

                // UtcNow ticks are 100-nanosecond units, so the round trip is measured from just
                // before the first send to just after the reply.
                long startTime = DateTime.UtcNow.Ticks;
                long endTime = -1;
                if (Send(speedTest, uploadData) == false)
                {
                    errorMessage = "Cannot send speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else if (Send(speedTest, downloadReceiveKey) == false)
                {
                    errorMessage = "Cannot send speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else if (Receive(speedTest, downloadReceiveKey, out downloadData) == false)
                {
                    errorMessage = "Cannot receive speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else
                {
                    endTime = DateTime.UtcNow.Ticks;

                    // A reply shorter than 6 characters is a failure, and the method returns -1.
                    if (downloadData.Length < 6)
                    {
                        errorMessage = "Failed speed test to " + publicName + ". Only received " + downloadData.Length + " bytes back while expecting at least 6.";
                    }
                    else
                    {
                        string[] downloadSpeedSplit = downloadData.Split(new Char[] { ',' });
                        if (downloadSpeedSplit.Length < 2)
                        {
                            ret = false;
                        }
                        else
                        {
                            // Divides ticks by 10000 to get milliseconds: 1,250,000 ticks give
                            // 125.0.
                            latency = (endTime - startTime) / 10000.0;
                        }

                        // ret is set here even without a comma; in that case latency is still -1,
                        // so the method returns -1 anyway.
                        ret = true;
                    }
                }

                Disconnect(speedTest);
            }

            // -1 is the only failure value, so a caller cannot tell which step failed except
            // through errorMessage.
            if (ret)
                return latency;
            return -1;
        }

        /// <summary>
        /// An upload speedtest between the FMS server and the model-site server.
        /// </summary>
        /// <param name="bytesToUpload">How many bytes to upload to the given FMS server. The test will measure the time it takes uploading
        /// these bytes and use it for calculating the speed. 1000 bytes equals 8 kbits.</param>
        /// <returns>A double which equals the upload speed in kb/s. If -1 is returned, something failed under the test.</returns>
        public double UploadSpeedTest(int bytesToUpload)
        {
            bool ret = false;
            string speedTest = "UploadSpeedTest_" + publicName;
            byte[] uploadData = new byte[bytesToUpload];
            string downloadData;
            string downloadReceiveKey = ",XXXX";
            // Converts the payload size to kilobits: 100000 bytes × 8 / 1024 = 781.25.
            double bitsToUpload = bytesToUpload * 8.0 / 1024.0;
            double speed = -1;

            // The probe uses the same fixed port and marker exchange as LatencyTest, but reads a
            // number from the reply instead of timing locally.
            if (Connect(speedTest, 52222, TIMEOUT_STANDARD) == false)
            {
                errorMessage = "SpeedTest failed, cannot Server.connect(). " + errorMessage;
            }
            else
            {
                // Every payload byte is 1; the content does not matter, only its size.
                for (int i = 0; i < bytesToUpload; i++)
                {
                    uploadData[i] = 1;
                }

                if (Send(speedTest, uploadData) == false)
                {
                    errorMessage = "Cannot send speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else if (Send(speedTest, downloadReceiveKey) == false)
                {
                    errorMessage = "Cannot send speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else if (Receive(speedTest, downloadReceiveKey, out downloadData) == false)
                {
                    errorMessage = "Cannot receive speedtest data, communication problem with " + publicName + ". " + errorMessage;
                }
                else
                {
                    if (downloadData.Length < 6)
                    {
                        errorMessage = "Failed speed test to " + publicName + ". Only received " + downloadData.Length + " bytes back while expecting at least 6.";
                    }
                    else
                    {
                        string[] downloadSpeedSplit = downloadData.Split(new Char[] { ',' });
                        // The first comma-separated field must parse as a positive
                        // invariant-culture number, otherwise the test fails. For a reply like
                        // "2500,XXXX" the field is "2500".
                        if (downloadSpeedSplit.Length < 2 || !double.TryParse(downloadSpeedSplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out speed) || speed <= 0)
                        {
                            ret = false;
                        }
                        else
                        {
                            // Scales the reported value by 1000. With 2500 and 100000 bytes the
                            // result is 781.25 / 2.5 = 312.5.
                            speed = speed / 1000.0;
                            ret = true;
                        }
                    }
                }

                Disconnect(speedTest);
            }

            // The speed check above guarantees a positive speed here, so the division never
            // divides by zero.
            if (ret)
                return bitsToUpload / speed;
            return -1;
        }

        /// <summary>
        /// Sends a command to a given FMS (using the browser-access port, which is not similar to the data port).
        /// </summary>
        /// <returns>The text-string put as a reply from the FMS.</returns>
        public bool SendToFmsRelay(string command, int performerId, out string result)
        {
            bool ret = false;
            string fms = "SendFMS_" + publicName;
            // The reply is read up to this closing tag, so the relay must wrap its answer in a
            // streams element.
            string receiveEndKey = "</streams>";
            string receivedata;
            string messageBuffer = "";

            result = "";

            // Relay commands use browserPort, not the data port used by SpeedTest.
            if (Connect(fms, browserPort, TIMEOUT_STANDARD) == false)
            {
                errorMessage = "Cannot SendToFmsRelay->SendData - failed Server.Connect(). " + errorMessage;
                ErrorManager.LogError(2, errHeader + errorMessage);
                result = errorMessage;
            }
            else
            {
                // The stream name joins the performer id and this server's public name: performer
                // 42 on "edge1" gives 42-edge1.
                messageBuffer = "<message><command>" + command;
                messageBuffer += "</command><stream_name>" + performerId + "-" + publicName + "</stream_name></message>";

                if (Send(fms, messageBuffer) == false)
                {
                    errorMessage = "Couldn't SendToFmsRelay->Send, error message: " + errorMessage;
                    ErrorManager.LogError(2, errHeader + errorMessage);
                }
                else if (Receive(fms, receiveEndKey, out receivedata) == false)
                {
                    errorMessage = "Couldn't SendToFmsRelay->Receive, error message: " + errorMessage;
                    ErrorManager.LogError(2, errHeader + errorMessage);
                }
                else
                {
                    // A reply that is only whitespace counts as a failure, and errorMessage is
                    // replaced rather than appended to.
                    receivedata = receivedata.Trim();

                    if (receivedata.Length == 0)
                    {
                        errorMessage = "Didn't receive any data.";
                        ErrorManager.LogError(2, errHeader + errorMessage);
                    }
                    else
                    {
                        result = receivedata;
                        ret = true;
                    }
                }

                // Called whenever the connection opened, whatever the outcome of send and receive.
                Disconnect(fms);
            }

            // Every failure, including a failed connect, is reported with code 608. On a connect
            // failure messageBuffer is still empty, so the request field is empty.
            if (false == ret)
            {
                ServerErrorReporter.ReportError(
                    608,
                    "model_id=" + performerId +
                    "&server=" + publicName +
                    "&error_text=" + HttpUtility.UrlEncode(errorMessage) +
                    "&request=" + HttpUtility.UrlEncode(messageBuffer)
                );
            }

            return ret;
        }

        /// <summary>
        /// Send a ping to a given FMS (using the browser-access port, which is not similar to the data port).
        /// </summary>
        /// <param name="performerId">The performer ID to ping for.</param>
        /// <param name="started">Returns when the stream was started, as reported by the FMS.</param>
        /// <returns>TRUE if the ping succeeded</returns>
        public bool PingFmsRelay(int performerId, out long started)
        {
            bool ret = false;
            started = -1;

            string receivedata;

            // Any transport or empty-reply failure is already logged and reported inside
            // SendToFmsRelay; the method then returns false with started still -1.
            bool sent = SendToFmsRelay("ping", performerId, out receivedata);

            if (sent)
            {
                if (receivedata.Trim().Length == 0)
                {
                    errorMessage = "Didn't receive a response from FMS relay.";
                    ErrorManager.LogError(1, errHeader + errorMessage);
                }
                else
                {
                    XmlDocument node = new XmlDocument();
                    // Clearing XmlResolver stops LoadXml from resolving external DTDs or entities
                    // in the relay's reply.
                    node.XmlResolver = null;

                    try
                    {
                        node.LoadXml(receivedata);
                        // If the reply has no streams/stream element, the method returns false
                        // without changing errorMessage or logging.
                        XmlNode streamNode = node.SelectSingleNode("streams/stream");
                        if (streamNode != null)
                        {
                            XmlNode resultNode = streamNode.SelectSingleNode("success");
                            if (resultNode != null)
                            {
                                // The success text is compared case-insensitively, so "True" and
                                // "TRUE" both count as success.
                                if (resultNode.InnerText.ToLower() == "true")
                                {
                                    ret = true;
                                }
                                else
                                {
                                    if ((resultNode = streamNode.SelectSingleNode("error")) != null)
                                    {
                                        errorMessage = resultNode.InnerText;
                                    }
                                    else
                                    {
                                        errorMessage = "No error text given from FMS relay.";
                                    }

                                    ret = false;
                                }

                                // started is read whenever a success tag exists, so a failed ping
                                // can still report a start time.
                                if ((resultNode = streamNode.SelectSingleNode("started")) != null)
                                {
                                    started = Conversion.StrToLong(resultNode.InnerText);
                                }
                            }
                            else
                            {
                                errorMessage = "No success-tag found in the response from FMS relay.";
                                ErrorManager.LogError(1, errHeader + errorMessage);
                            }
                        }
                    }
                    catch (FormatException exc)
                    {
                        ret = false;
                        errorMessage = "PingFmsRelay() FormatException: " + exc.Message;
                        ErrorManager.LogError(1, errHeader + errorMessage);
                    }
                    catch (Exception exc)
                    {
                        ret = false;
                        errorMessage = "PingFmsRelay() Exception: " + exc.Message;
                        ErrorManager.LogError(1, errHeader + errorMessage);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Fills stats from the relay's getStreamStats reply and returns the transport result. A
        /// well-formed reply with no stream element still returns true and leaves stats unchanged.
        /// </summary>
        public bool GetStatsFromFmsRelay(int performerId, ref StreamStats stats)
        {
            bool ret = false;
            string receivedata;
            // Transport failures are logged and reported inside SendToFmsRelay; stats is then left
            // untouched.
            ret = SendToFmsRelay("getStreamStats", performerId, out receivedata);

            if (ret)
            {
                XmlDocument node = new XmlDocument();
                node.XmlResolver = null;

                try
                {
                    node.LoadXml(receivedata);
                    // Only the first stream element is read, even if the reply lists several.
                    XmlNode streamNode = node.SelectSingleNode("streams/stream");
                    if (streamNode != null)
                    {
                        #region Raw stream data

                        // Each missing element falls back to "" or false, and numeric fields fall
                        // back to 0 in the same way, so a sparse reply still fills the fields of
                        // every section it contains.
                        stats.streamName = streamNode.SelectSingleNode("name") != null ? streamNode.SelectSingleNode("name").InnerText : "";
                        stats.success = streamNode.SelectSingleNode("success") != null ? streamNode.SelectSingleNode("success").InnerText.ToLower() == "true" : false;
                        stats.clients = streamNode.SelectSingleNode("num_clients") != null ? Conversion.StrToInt(streamNode.SelectSingleNode("num_clients").InnerText) : 0;

                        #endregion

                        #region Custom data divised stats

                        // If custom_data is absent, all the fields from model_id through
                        // audio_enabled keep the caller's values.
                        XmlNode cdNode = streamNode.SelectSingleNode("broadcaster/custom_data");
                        if (cdNode != null)
                        {
                            stats.model_id = cdNode.SelectSingleNode("model_id") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("model_id").InnerText) : 0;
                            stats.fps = cdNode.SelectSingleNode("fps") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("fps").InnerText) : 0;
                            stats.current_fps = cdNode.SelectSingleNode("current_fps") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("current_fps").InnerText) : 0;
                            stats.model_name = cdNode.SelectSingleNode("model_name") != null ? cdNode.SelectSingleNode("model_name").InnerText : "";
                            stats.image_quality = cdNode.SelectSingleNode("image_quality") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("image_quality").InnerText) : 0;
                            stats.audio_device = cdNode.SelectSingleNode("audio_device") != null ? cdNode.SelectSingleNode("audio_device").InnerText : "";
                            stats.video_device = cdNode.SelectSingleNode("video_device") != null ? cdNode.SelectSingleNode("video_device").InnerText : "";
                            stats.width = cdNode.SelectSingleNode("width") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("width").InnerText) : 0;
                            stats.height = cdNode.SelectSingleNode("height") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("height").InnerText) : 0;
                            stats.time_started = cdNode.SelectSingleNode("time_started") != null ? Conversion.StrToLong(cdNode.SelectSingleNode("time_started").InnerText) : 0;
                            stats.disconnects = cdNode.SelectSingleNode("disconnects") != null ? Conversion.StrToInt(cdNode.SelectSingleNode("disconnects").InnerText) : 0;
                            stats.audio_enabled = cdNode.SelectSingleNode("audio_enabled") != null ? cdNode.SelectSingleNode("audio_enabled").InnerText.ToLower() == "true" : false;
                        }

                        #endregion

                        #region Fms divised stats

                        // If the fms element is absent, all the fields from client_id through
                        // bw_in keep the caller's values.
                        XmlNode fmsNode = streamNode.SelectSingleNode("broadcaster/fms");
                        if (fmsNode != null)
                        {
                            stats.client_id = fmsNode.SelectSingleNode("client_id") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("client_id").InnerText) : 0;
                            stats.bytes_in = fmsNode.SelectSingleNode("bytes_in") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("bytes_in").InnerText) : 0;
                            stats.bytes_out = fmsNode.SelectSingleNode("bytes_out") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("bytes_out").InnerText) : 0;
                            stats.msg_in = fmsNode.SelectSingleNode("msg_in") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("msg_in").InnerText) : 0;
                            stats.msg_out = fmsNode.SelectSingleNode("msg_out") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("msg_out").InnerText) : 0;
                            stats.msg_dropped = fmsNode.SelectSingleNode("msg_dropped") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("msg_dropped").InnerText) : 0;
                            stats.ping_rtt = fmsNode.SelectSingleNode("ping_rtt") != null ? Conversion.StrToInt(fmsNode.SelectSingleNode("ping_rtt").InnerText) : 0;
                            stats.bw_out = fmsNode.SelectSingleNode("bw_out") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("bw_out").InnerText) : 0;
                            stats.bw_in = fmsNode.SelectSingleNode("bw_in") != null ? Conversion.StrToLong(fmsNode.SelectSingleNode("bw_in").InnerText) : 0;
                        }

                        #endregion
                    }
                }
                catch (FormatException exc)
                {
                    // Any fields assigned before the exception keep their new values even though
                    // false is returned.
                    ret = false;
                    ErrorManager.LogError(1, errHeader + "PingFmsRelay() FormatException: " + exc.Message);
                }
                catch (Exception exc)
                {
                    ret = false;
                    ErrorManager.LogError(1, errHeader + "PingFmsRelay() Exception: " + exc.Message);
                }
            }

            return ret;
        }

        #endregion
    }
}
