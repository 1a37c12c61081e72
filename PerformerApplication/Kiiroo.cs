/*
 * Keeps a session with a local interactive-device service over HTTP, holding all state in static
 * fields shared by every caller. Init checks the service once, then starts a one-second timer
 * whose ticks call Status. Status creates a room when one is needed and a device is connected. It
 * then reads the status reply to update the device name, local device state and UI flag. Stop
 * leaves any room and halts polling.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Timers;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Performer_Application_v5.x
{
    public class Kiiroo
    {
        private static string token = "KIIROO_AUTH_CODE";

        private const string baseURL = "http://localhost:6969/";

        private static bool uiEnabled = false;
        private static string roomID = "";
        private static string connectedDeviceName = "";
        /// <summary>
        /// Taken from the status reply's localDevice value; RoomID exposes the room only while this
        /// equals "connected".
        /// </summary>
        private static string localDevice = "connecting...";

        private static int modelId = 0;

        private static int counter = 0;
        /// <summary>
        /// Set by Init, by Stop and by a status reply naming no device; cleared only after
        /// CreateRoom succeeds.
        /// </summary>
        private static bool newRoomNeeded = false;

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the static fields are also written from there.
        /// </summary>
        private static System.Timers.Timer statusTimer;

        public static bool NewRoomNeeded
        {
            set { newRoomNeeded = value; }
        }

        public static string ConnectedDeviceName
        {
            get { return connectedDeviceName; }
        }

        public static string Token
        {
            get { return token; }
            set { token = value; }
        }

        public static bool UIEnabled
        {
            get { return uiEnabled; }
        }

        public static string RoomID
        {
            get
            {
                if (localDevice == "connected")
                {
                    return roomID;
                }
                else
                {
                    return "";
                }
            }
            set { roomID = value; }
        }

        public static string LocalDevice
        {
            get { return localDevice; }
        }

        /// <summary>
        /// Any exception, including an error status from the service, returns false with an empty
        /// response.
        /// </summary>
        public static bool HTTPGetRequest(string path, out string response)
        {
            response = "";

            try
            {
                WebRequest httpWebRequest = WebRequest.Create(baseURL + path);
                WebResponse httpWebResponse = httpWebRequest.GetResponse();

                Stream stream = httpWebResponse.GetResponseStream();
                StreamReader sr = new StreamReader(stream);

                response = sr.ReadToEnd();

                sr.Close();
                httpWebResponse.Close();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool HTTPPostRequest(string path, string data, out string response)
        {
            response = "";
            
            try
            {
                WebRequest httpWebRequest = WebRequest.Create(baseURL + path);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(data);
                }

                var httpResponse = httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    response = streamReader.ReadToEnd();
                }

                httpResponse.Close();

                return true;
            }
            catch(Exception ex)
            {
                return false;
            }   
        }

        //a basic message format that returns a list of keys and values
        private static void ParseJSONResponse(string json, out ArrayList keyVals)
        {
            // Every scalar token is kept under its JSON path, so nested values get dotted keys:
            // {"status":"ok","d":{"n":1}} yields (status, ok) and (d.n, 1). Null tokens are
            // skipped, and booleans become "True" or "False".
            keyVals = new ArrayList();

            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.Boolean ||
                    reader.TokenType == JsonToken.Float ||
                    reader.TokenType == JsonToken.Integer ||
                    reader.TokenType == JsonToken.String)
                {
                    string key = reader.Path;
                    string val = reader.Value.ToString();
                    keyVals.Add(new KeyValuePair<string,string>(key, val));
                }                    
            }
        }

        /// <summary>
        /// Linear, case-sensitive search returning the first match; a missing key gives
        /// defaultValue.
        /// </summary>
        private static string FindValueForKey(string key, ArrayList keyVals, string defaultValue = "")
        {
            foreach(KeyValuePair<string, string> keyVal in keyVals)
            {
                if (keyVal.Key == key)
                {
                    return keyVal.Value;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A failed first status check returns false without starting the timer, so nothing polls
        /// until Init runs again.
        /// </summary>
        public static bool Init(int modelId)
        {
            Kiiroo.modelId = modelId;
            bool result = Status();
            if (result)
            {
                if (statusTimer != null)
                {
                    // Stopped before being replaced so a second Init does not leave the old timer
                    // polling as well.
                    statusTimer.Stop();
                }
                newRoomNeeded = true;
                statusTimer = new System.Timers.Timer(1000);
                statusTimer.Elapsed += OnStatus;
                statusTimer.Start();
            }
            return result;
        }

        private static readonly object statusLock = new object();

        private static void OnStatus(Object source, ElapsedEventArgs e)
        {
            // A tick that comes while the last poll still runs is skipped, so polls never overlap.
            if (System.Threading.Monitor.TryEnter(statusLock))
            {
                try
                {
                    Status();
                }
                finally
                {
                    System.Threading.Monitor.Exit(statusLock);
                }
            }
        }

        public static bool Status()
        {
            bool result = false;

            // The device name comes from the previous status reply, so after Init the room is
            // created on the first tick if that reply named a device.
            if (newRoomNeeded && connectedDeviceName != "")
            {
                if (roomID != "")
                {
                    //wrong status, leave room
                    LeaveRoom();
                    roomID = "";
                }
                // Model 42 with counter 3 gives "P42N3". The counter advances even when creation
                // fails, and a failure leaves newRoomNeeded set for the next tick.
                result = CreateRoom("P" + modelId + "N" + (counter++));
                if (result)
                {
                    newRoomNeeded = false;
                }
            }

            string response = "";
            // This overwrites the room result, so Status reports only whether the status request
            // succeeded.
            result = HTTPGetRequest("status", out response);
            if (result)
            {
                ArrayList keyVals;
                ParseJSONResponse(response, out keyVals);

                string newUiEnabled = FindValueForKey("uienabled", keyVals);
                connectedDeviceName = FindValueForKey("connectedDeviceName", keyVals);
                localDevice = FindValueForKey("localDevice", keyVals);
                // A missing uienabled key gives "" and counts as false.
                uiEnabled = (newUiEnabled == "True");

                if (uiEnabled)
                {
                    // A stopui request goes out on every poll that finds the UI enabled.
                    StopUI();
                }

                if (connectedDeviceName == "")
                {
                    //device was deleted, so we'll need to get a new room code later
                    newRoomNeeded = true;
                }
            }

            return result;
        }

        public static void Stop()
        {
            if (roomID != "")
            {
                LeaveRoom();
                roomID = "";
            }
            newRoomNeeded = true;

            if (statusTimer != null)
            {
                statusTimer.Stop();
            }
        }

        public static bool StopUI()
        {
            string response;
            return HTTPPostRequest("stopui", "authCode=" + token, out response);
        }
        

        private static bool MakeReadOnly()
        {
            string response;
            return HTTPPostRequest("enablereadonly", "authCode=" + token, out response);
        }

        public static bool ConnectDevice()
        {
            return false;
        }

        public static bool DisconnectDevice()
        {
            return false;
        }

        public static bool CreateRoom(string callCode)
        {
            // Set before the request, so roomID holds the call code even when creation fails. The
            // next Status then leaves that room before trying a new code.
            RoomID = callCode;

            string response;
            bool result = HTTPPostRequest("createroom", string.Format("authCode={0}&callCode={1}", token, callCode), out response);
            if (result)
            {
                ArrayList keyVals;
                ParseJSONResponse(response, out keyVals);

                string status = FindValueForKey("status", keyVals);

                // Only this exact status text counts as success.
                if (status == "Finding room...")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return result;
        }

        //opposite of CreateRoom (client needs to use this!)
        public static bool JoinRoom()
        {
            string response;
            return HTTPPostRequest("joinroom", "authCode=" + token, out response);
        }

        public static bool LeaveRoom()
        {
            string response;
            bool result = HTTPPostRequest("leaveroom", "authCode=" + token, out response);

            roomID = "";
            
            return result;
        }
    }
}
