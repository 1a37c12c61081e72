/*
 * Represents one remote chat manager host and exchanges single XML requests with it over the
 * named-socket layer inherited from Server. GetChatManagers builds the instances from web service
 * records, and FindActiveChatManager picks one of them. The instance methods then send one request
 * each. Each request method connects a named socket on xmlPort, builds a document with
 * XmlChat.CreateReq, appends child elements, runs Query until "</resp>", disconnects and parses
 * the reply with XmlChat.ParseResp. Failures come back as false or null, with details in the
 * inherited errorMessage. The static test name and poll-timeout flag are shared by every instance.
 */
using System;
using System.Xml;
using Common.Net;
using Common.Util;
using System.Web;

namespace Common.Chat
{
	public class ChatManager : Server
	{
		/// <summary>
		/// Passed as the timeout to every Connect in this class; Connect copies it into the
		/// SocketConnection's TimeOut.
		/// </summary>
		private const int TIMEOUT_STANDARD = 10000000;
        private const string ERR_HEADER = "Chat Manager:";


		// Startup/Tracking values used by the calling application
		private bool running = false;
		/// <summary>
		/// Static and shared: when it is non-empty, FindActiveChatManager returns the manager whose
		/// publicName matches it, whatever that manager's status, running flag or score.
		/// </summary>
		public static string TestManagerName
		{
			get { return testManagerName; }
			set { testManagerName = value; }
		}

		private string publicName = "";
		public string PublicName
		{
			get { return publicName; }
			set { publicName = value; }
		}

		private int id = -1;
		public int ID
		{
			get { return id; }
			set 
			{ 
				id = value; 
			}
		}

        /// <summary>
        /// Set from managerStatus == 1 in the constructor; FindActiveChatManager skips managers
        /// where this is false.
        /// </summary>
        public bool IsRunning
        {
            get { return running; }
            set { running = value; }
        }

		private int xmlPort = -1;
		public int XmlPort
		{
			get { return xmlPort; }
			set { xmlPort = value; }
		}

		private int browserPort = -1;
		public int BrowserPort
		{
			get { return browserPort; }
			set { browserPort = value; }
		}

		/// <summary>
		/// FindActiveChatManager only considers managers whose Status is greater than zero.
		/// </summary>
		private int status = -1;
		public int Status
		{
			get { return status; }
			set { status = value; }
		}

		/// <summary>
		/// Lower is preferred by FindActiveChatManager.
		/// </summary>
		private int score = -1;
		public int Score
		{
			get { return score; }
			set { score = value; }
		}

		private string errHeader = "";
		private string logHeader = "";
		private string response = "";
		/// <summary>
		/// Receives the return code from ParseResp in StartChatServer and SendBroadcastInfo.
		/// </summary>
		private int errCode;
		private static bool polltimeout = false;
		static string testManagerName = "";
		/// <summary>
		/// Static, so one value covers all instances; in this class it is only read, to pick the
		/// message when an authentication reply fails to parse.
		/// </summary>
		public static bool PollTimeOut
		{
            get {return polltimeout;}
			set {polltimeout = value;}
		}

        /// <summary>
        /// Private, so GetChatManagers is the only way to get instances here. The base gets
        /// publicIP and dataPort as its default connect port, but every request below passes
        /// xmlPort to Connect explicitly.
        /// </summary>
        private ChatManager(Common.Chat.WebServices.ManagerData info) : base(info.publicIP, info.dataPort)
        {
            this.publicName = info.publicName;
            this.id = info.id;
            this.running = (info.managerStatus==1);
            this.xmlPort = info.xmlPort;
            this.browserPort = info.browserPort;
            this.status = info.status;
            this.score = info.score;
        }

		/// <summary>
		/// Returns null on a connect failure, a query failure, a ParseResp failure or any missing
		/// node or attribute in the reply. The socket is disconnected on every path after a
		/// successful connect.
		/// </summary>
		public SysPerformer AuthenticatePerformer(string username, string password)
		{
			SysPerformer performer = null;

			// Connect replaces any connection already stored under the same name, so the name
			// carries this manager's publicName.
			string socketName = this.publicName + "AuthenticateSocket";
			if (Connect(socketName, this.xmlPort, TIMEOUT_STANDARD) == false)
			{
				errorMessage = "Unable to connect to host";
				ErrorManager.LogError( 2, ERR_HEADER, errorMessage );
				return performer;
			}

			string response;
			XmlDocument xmlRequest = XmlChat.CreateReq(XmlChat.REQUEST_TYPES.AUTHENTICATE_CHAT_CLIENT);
			XmlElement xmlReqNode = xmlRequest.CreateElement("app");
			xmlReqNode.SetAttribute("type", ChatUtil.AppTag);
			xmlReqNode.SetAttribute("version", ChatUtil.AppVersion);
			// CreateReq's last child node serves as the request root, and every element is
			// appended there.
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			xmlReqNode = xmlRequest.CreateElement("user");
			xmlReqNode.SetAttribute("type", ((int)ChatUtil.ACCOUNT_TYPE.USER).ToString());
			xmlReqNode.SetAttribute("username", username);
			// The password goes through AddEncAttribute with MD5MIX encoding rather than
			// SetAttribute.
			XmlChat.AddEncAttribute(xmlReqNode, "pw", password, XmlChat.ENCODING_TYPE.MD5MIX);
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			bool success = this.Query(socketName, xmlRequest.OuterXml, "</resp>", out response);
			if (!success)
			{
				errorMessage = "Authenticate->Query failed, communication problem with ChatManager.";
				Common.Util.ErrorManager.LogError( 2, ERR_HEADER, errorMessage );
				this.Disconnect(socketName);
				return performer;
			}

			XmlNode xmlRespNode;
			bool res = false;
			int returnCode = 0;
			res = XmlChat.ParseResp(response, ref xmlRequest, out xmlRespNode, out errorMessage, out returnCode);
			if (res == false)
			{
                // Both branches log, disconnect and return null; PollTimeOut only replaces the
                // text in errorMessage.
                if (PollTimeOut)
                {
                    errorMessage = " Login timed out. Please try again";
                    Common.Util.ErrorManager.LogError(2, ERR_HEADER + errorMessage);
                    this.Disconnect(socketName);
                    return performer;
                }
                else
                {
                    ErrorManager.LogError(2, ERR_HEADER + errorMessage);
                    this.Disconnect(socketName);
                    return performer;
                }
			}
	
            // Any absent node or attribute except webserviceKey throws here and is caught below,
            // so a partly built performer is never returned.
            try
            {
                XmlNode modelNode = xmlRespNode.SelectSingleNode("user");
                XmlNode legalNode = xmlRespNode.SelectSingleNode("legalInfo");
                XmlNodeList modelInfos = legalNode.SelectNodes("modelInfo");
                // NumPerformers equals the count of modelInfo children. For example, two modelInfo
                // elements give NumPerformers 2 and two AddLegalInfo calls.
                int nPerformers = (modelInfos == null ? 0 : modelInfos.Count);
                int iPerformerId = Conversion.StrToInt(modelNode.Attributes["id"].Value);
                performer = new SysPerformer(iPerformerId, username, password);

                performer.Name = modelNode.Attributes["name"].Value;

                // Only the exact value "adult" maps to ADULT; any other value, including different
                // casing, maps to FAMILY.
                performer.SiteType = (modelNode.Attributes["siteType"].Value.CompareTo("adult") == 0 ? SysPerformer.PERFORMER_SITE_TYPE.ADULT : SysPerformer.PERFORMER_SITE_TYPE.FAMILY);
                // int.Parse throws on a non-numeric value, which ends in the catch and a null
                // result.
                performer.LimboDuration = int.Parse(modelNode.Attributes["limboDuration"].Value);
                // webserviceKey is optional and defaults to an empty string.
                performer.WebserviceKey = (modelNode.Attributes["webserviceKey"] != null ? modelNode.Attributes["webserviceKey"].Value : "");
                performer.NumPerformers = nPerformers;

                foreach (XmlNode modelInfo in modelInfos)
                {
                    performer.AddLegalInfo(modelInfo.Attributes["name"].Value, modelInfo.Attributes["born"].Value);
                }
            }
            catch (Exception)
            {
                performer = null;
                // The raw response is kept in errorMessage so callers can see what failed to
                // parse.
                this.errorMessage = "Failed to parse response: " + response;
                this.Disconnect(socketName);
                return performer;
            }

			this.Disconnect(socketName);
			return performer;
		}

		/// <summary>
		/// The out list is always non-null. Returns false when the web service call fails or when
		/// it yields zero managers. All managers from all clusters are flattened into one list.
		/// </summary>
		public static bool GetChatManagers(int performerId, out System.Collections.Generic.List<ChatManager> chatManagers)
		{
			chatManagers = new System.Collections.Generic.List<ChatManager>();
			
			System.Collections.Generic.List<Common.Net.ServerCluster> serverClusters = null;
            bool result = WebServices.GetManagers("chat", performerId, out serverClusters, "");

			if (result)
			{
				foreach (ServerCluster cluster in serverClusters)
				{
					foreach (WebServices.ManagerData info in cluster)
					{
						ChatManager man = new ChatManager(info);
						chatManagers.Add(man);
					}
				}

				if (chatManagers.Count <= 0)
					result = false;
			}

			return result;
		}

		/// <summary>
		/// Holds the list's monitor while scanning, so it excludes other code that locks the same
		/// list object. A test-name match wins immediately and ends the scan. Otherwise the running
		/// manager with Status &gt; 0 and the lowest score wins. For example, scores 5, 3, 3 pick
		/// the second entry, because the comparison is strict.
		/// </summary>
		public static bool FindActiveChatManager(System.Collections.Generic.List<ChatManager> chatManagers, out ChatManager foundManager)
		{
			foundManager = null;
			// Starting at Int32.MaxValue means any eligible score below it is taken; a manager
			// whose score is exactly Int32.MaxValue never qualifies.
			int lowestScore = Int32.MaxValue;

			lock (chatManagers)
			{
				foreach (ChatManager man in chatManagers)
				{
					if (ChatManager.testManagerName != string.Empty && man.publicName == ChatManager.testManagerName)
					{
						foundManager = man;
						break;
					}
					else if (man != null && man.Status > 0 && man.IsRunning && man.score < lowestScore)
					{
						foundManager = man;
						lowestScore = man.score;
					}
				}
			}

			return (foundManager != null);
		}

		/// <summary>
		/// sendPort and recvPort stay -1 unless the reply parses. Returns true only when ParseResp
		/// succeeds and both port attributes convert.
		/// </summary>
		public bool StartChatServer(SysPerformer performer, int loginTypeId, string egressServerHostname, string ingestServerHostname, 
			int videoWidth, int videoHeight, int videoCodec, string liveEventName, bool cameraControl, out int sendPort, out int recvPort)
		{
			bool result = false;

			sendPort = recvPort = -1;

			string socketName = publicName + " StartChatServer-socket";
			string response;

			if(!Connect(socketName, this.xmlPort, TIMEOUT_STANDARD))
			{
				// The connect failure text from Server.Connect is kept after this prefix.
				errorMessage = "StartChatServer->Connect failed. " + errorMessage;
				Common.Util.ErrorManager.LogError( 2, errHeader+errorMessage );
				return result;
			}

			XmlDocument xmlRequest = XmlChat.CreateReq(XmlChat.REQUEST_TYPES.START_CHAT_SERVER);
			XmlElement xmlReqNode = xmlRequest.CreateElement("app");
			xmlReqNode.SetAttribute("type", ChatUtil.AppTag);
			xmlReqNode.SetAttribute("version", ChatUtil.AppVersion);
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			xmlReqNode = xmlRequest.CreateElement("user");
			xmlReqNode.SetAttribute("type", ((int)ChatUtil.ACCOUNT_TYPE.USER).ToString());
			xmlReqNode.SetAttribute("loginType", loginTypeId.ToString());
			xmlReqNode.SetAttribute("username", performer.Username);
			// the performer object needs to know its chat password
			XmlChat.AddEncAttribute(xmlReqNode, "pw", performer.Password, XmlChat.ENCODING_TYPE.MD5MIX);
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);
			
            xmlReqNode = xmlRequest.CreateElement("video");
			xmlReqNode.SetAttribute("hostname", egressServerHostname);
			xmlReqNode.SetAttribute("video_ingest", ingestServerHostname);
			xmlReqNode.SetAttribute("width", videoWidth.ToString());
			xmlReqNode.SetAttribute("height", videoHeight.ToString());
			xmlReqNode.SetAttribute("codec", videoCodec.ToString());
			xmlReqNode.SetAttribute("liveEvent", liveEventName);
			// bool.ToString yields "True", so this attribute is always sent as "True"; camera
			// control below is sent as "True" or "False".
			xmlReqNode.SetAttribute("audioInOpen", true.ToString());
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			xmlReqNode = xmlRequest.CreateElement("camera");
			xmlReqNode.SetAttribute("control", cameraControl.ToString());
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			// did the VS column come back empty?
			if (egressServerHostname.Trim().Length==0)
			{
				string errorText = "Video server field is empty.";
				// The error text is URL-encoded because it goes into a query-string style
				// parameter list.
				Common.Util.ServerErrorReporter.ReportError((int)Common.Util.ServerErrorReporter.REPORTED_ERROR_CODE.NO_VIDEO_SERVER, "model_id=" + performer.Id + "&server=" + publicName + "&error_text=" + HttpUtility.UrlEncode(errorText));
				Common.Util.ErrorManager.LogError( 2, errHeader+errorText );
			}

			bool success = Query(socketName, xmlRequest.OuterXml, "</resp>", out response);
			// Disconnecting before the success check releases the socket on both paths.
			Disconnect(socketName);
			if(!success)
			{
				errorMessage = "StartChatServer->Query failed, communication problem with ChatManager. " + errorMessage;
				Common.Util.ErrorManager.LogError( 2, errHeader+errorMessage);
				return result;
			}
	
			Common.Util.ErrorManager.LogMessage( 3, logHeader+"StartChatServer. Sent request for " + performer.Username + ", got the response " + response );

			// Parse the XML response
			XmlNode xmlRespNode;
			result = XmlChat.ParseResp(response, ref xmlRequest, out xmlRespNode, out errorMessage, out errCode);
			if( result == false )
			{
                Common.Util.ErrorManager.LogError(2, errHeader + errorMessage);
				return result;
			}

			try 
			{
				// port1 becomes sendPort and port2 becomes recvPort. If port1 converts but port2
				// fails, sendPort keeps its value while result becomes false.
				XmlNode serverNode = xmlRespNode.SelectSingleNode("server");
				sendPort = Convert.ToInt32(serverNode.Attributes["port1"].Value);
				recvPort = Convert.ToInt32(serverNode.Attributes["port2"].Value);

				Common.Util.ErrorManager.LogMessage( 4, logHeader+"New Chat Server started up, SendPort: "+sendPort + ", RecvPort: "+recvPort+"." ); 
			}
			catch (System.Exception ex)
			{
				result = false;
				errorMessage = "Exception in StartChatServer when trying to parse the response. Error message: "+ex.Message;
                Common.Util.ErrorManager.LogError( 1, errHeader+errorMessage);
			}

			return result;
		}

		/// <summary>
		/// Identifies the user by id only, with no credentials. Parses the reply with the ParseResp
		/// overload that takes no request document. Returns ParseResp's result.
		/// </summary>
		public bool SendBroadcastInfo (int performerId, string host, string eventName, int videoWidth, int videoHeight)
		{
			bool result = false;
			// This socket name does not include publicName, unlike the other requests.
			string socketName = "SendBroadcast-socket";
			string response;

			if(!Connect(socketName, this.xmlPort, TIMEOUT_STANDARD))
			{
				errorMessage = "SendBroadcastInfo->Connect failed. " + errorMessage;
				Common.Util.ErrorManager.LogError( 2, errHeader+errorMessage);
				return result;
			}

			XmlDocument xmlRequest = XmlChat.CreateReq(XmlChat.REQUEST_TYPES.SEND_BROADCAST_INFO);
			XmlElement xmlReqNode = xmlRequest.CreateElement("app");
			xmlReqNode.SetAttribute("type", ChatUtil.AppTag);
			xmlReqNode.SetAttribute("version", ChatUtil.AppVersion);
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			xmlReqNode = xmlRequest.CreateElement("user");
			xmlReqNode.SetAttribute("id", performerId.ToString());
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);
			
			xmlReqNode = xmlRequest.CreateElement("video");
			xmlReqNode.SetAttribute("hostname", host);
			xmlReqNode.SetAttribute("width", videoWidth.ToString());
			xmlReqNode.SetAttribute("height", videoHeight.ToString());
			xmlReqNode.SetAttribute("liveEvent", eventName);
			xmlRequest.ChildNodes[xmlRequest.ChildNodes.Count-1].AppendChild(xmlReqNode);

			bool success = Query(socketName, xmlRequest.OuterXml, "</resp>", out response);
			Disconnect(socketName);
			if(!success)
			{
				errorMessage = "SendBroadcastInfo->Query failed, communication problem with ChatManager. " + errorMessage;
				Common.Util.ErrorManager.LogError( 2, errHeader+errorMessage);
				return result;
			}

			Common.Util.ErrorManager.LogMessage( 3, logHeader+"SendBroadcastInfo. Sent " + xmlRequest.OuterXml + ", got the response " + response );

			// Parse the XML response
			result = XmlChat.ParseResp(response, out errorMessage, out errCode);
			if( result == false )
			{
                Common.Util.ErrorManager.LogError(2, errHeader + errorMessage);
			}

			return result;
		}
	}
}    // Common.Chat namespace
