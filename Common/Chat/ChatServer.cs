/*
 * Keeps one WebSocket connection open to the performer's host and passes every message it receives
 * on to subscribers. ConnectPA opens the socket through Connect and starts RecvProc on its own
 * thread. RecvProc reads each frame in three steps: a 2-byte header, an optional 2- or 8-byte
 * extended length, then the body. It does this by feeding the size each handler returns into the
 * next Receive. Any receive, parse or send failure disconnects, clears ws and calls
 * StartFullReconnect, which runs at most one ReconnectProc at a time to stop the old receive
 * thread and retry ConnectPA. Subscribers get the raw JSON, plus status notices formatted as
 * "INT,code,text".
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Common.Net;
using Common.Util;

namespace Common.Chat
{
	public class ChatServer : Common.Net.Server
	{
		private enum CONNECT_TYPE
		{
			NONE,
			MONITOR,
			PA,
			CLIENT
		}

		private enum READ_STATE
		{
			READ_HEADER,
			READ_HEADER_EXT,
			READ_BODY,
			ERROR
		}

		private const int TIMEOUT_STANDARD = 10000000;

		private const int TIMEOUT_SEND_THREAD = 5000000;

		private const int TIMEOUT_RECV_THREAD = 1000000;

		private const int SLEEP_SEND_THREAD = 200;

		private const int SLEEP_RECV_THREAD = 100;

		private string publicName = "";

		private int performerId;

		private string performerName = "";

		private int connectionPort;

		private string connectionSocketName = "";

		private ChatServer.CONNECT_TYPE connectType = ChatServer.CONNECT_TYPE.PA;

		private string errorLogUrl = "";

		private string openLogUrl = "";

		private string showLogUrl = "";

		private SysUser.USER_STATE userState = SysUser.USER_STATE.CLOSED;

		private char category = ' ';

		private Common.Net.WebSocketConnection ws;

		private string lastMessageRead;

		private Thread connectionThread;

		private Thread reconnectThread;

		private int videoWidth;

		private int videoHeight;

		private bool alert;

		/// <summary>
		/// Set while Terminate runs, so StartFullReconnect does not start a new reconnect thread
		/// during shutdown.
		/// </summary>
		private bool terminating;

		/// <summary>
		/// Guarded by reconnectLock when set and cleared by ReconnectProc when it exits, so
		/// failures seen by several threads at once start only one reconnect.
		/// </summary>
		private bool reconnecting;

		private readonly object reconnectLock = new object();

		private Queue cmdQueue;

		private SubscriptionService subscription;

		private string errHeader;

		private string logHeader;

		public string PublicName
		{
			get
			{
				return publicName;
			}
		}

		public ChatServer(IPAddress ip, int port, string publicName, string performerName, int performerId)
			: base(ip, port)
		{
			this.publicName = publicName;
			this.performerName = performerName;
			this.performerId = performerId;
			connectionPort = port;
			Init();
		}

		private void Init()
		{
			// These prefixes are put in front of every log and error line this instance writes.
			logHeader = "CS " + publicName + ":" + connectPort + " (" + performerName + "): ";
			errHeader = "ERR " + logHeader;
			cmdQueue = new Queue();
			subscription = new SubscriptionService("CS " + publicName + " (" + performerName + ")", true);
		}

		/// <summary>
		/// Records the port and connection type so ReconnectProc can repeat this call, then starts
		/// the receive thread only when the socket connects; returns false and logs the error
		/// otherwise.
		/// </summary>
		public bool ConnectPA(int port)
		{
			bool result = false;
			connectionPort = port;
			connectType = ChatServer.CONNECT_TYPE.PA;
			connectionSocketName = publicName + ":" + connectionPort + " CS Connection";
			if (!Connect(publicName, connectionPort, TIMEOUT_SEND_THREAD))
			{
				errorMessage = "Cannot make persistent send connection. " + errorMessage;
				ErrorManager.LogError(2, errHeader + errorMessage);
			}
			else
			{
				ErrorManager.LogMessage(3, logHeader + "Successfully connected to " + connectionSocketName);
				connectionThread = new Thread(RecvProc);
				connectionThread.Name = "CS " + publicName + " (" + performerName + ") Send";
				connectionThread.Start();
				result = true;
			}
			return result;
		}

		public override bool Connect(string host, int port, int timeout)
		{
			try
			{
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				WebSocketConnection state = new WebSocketConnection(publicName, performerId, port, socket);
				// The target address is the first DNS result for publicName, and the connect wait
				// is fixed at 10000.
				IPEndPoint ipdest = new IPEndPoint(Dns.GetHostAddresses(publicName)[0], port);
				WebSocketConnection.Connect(ipdest, state, 10000);
				// A failed connect is reported through the connection state, not an exception, so
				// its message is copied into errorMessage for ConnectPA to log.
				if (state.ConnectError)
				{
					errorMessage = state.ConnectErrorMessage;
					return false;
				}
				ws = state;
				return true;
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				return false;
			}
		}

		public void Terminate(bool waitUntilExit)
		{
			Terminate(waitUntilExit, true);
		}

		/// <summary>
		/// killReconnect is false when ReconnectProc calls this, so the reconnect thread does not
		/// abort itself while stopping the old receive thread.
		/// </summary>
		private void Terminate(bool waitUntilExit, bool killReconnect)
		{
			terminating = true;
			if (killReconnect && reconnectThread != null && reconnectThread.IsAlive)
			{
				// Joined before the receive thread is touched, so no reconnect attempt can race
				// with the shutdown below.
				reconnectThread.Abort();
				reconnectThread.Join();
				reconnectThread = null;
			}
			if (connectionThread != null && connectionThread.IsAlive)
			{
				connectionThread.Abort();
				if (waitUntilExit)
				{
					connectionThread.Join();
				}
				connectionThread = null;
			}
			terminating = false;
		}

		public void Subscribe(string name, SubscriptionService.CallbackFunction func)
		{
			subscription.Subscribe(name, func);
		}

		public void Unsubscribe(string name)
		{
			subscription.Unsubscribe(name);
		}

		private void PostSubscriptionMessage(string message)
		{
			subscription.PostMessage(message);
		}

		private void RecvProc()
		{
			// Each pass receives exactly the byte count the previous handler asked for; the loop
			// ends once a handler sets ERROR or a receive error breaks out.
			ChatServer.READ_STATE rState = ChatServer.READ_STATE.READ_HEADER;
			try
			{
				try
				{
					// Every frame starts with a 2-byte header, so the first read and each read
					// after a completed body is 2 bytes.
					int size = 2;
					JsonChat.Frame frame = null;
					WebSocketConnection.WebSocketMessage message = null;
					while (rState != ChatServer.READ_STATE.ERROR)
					{
						message = WebSocketConnection.Receive(ws, size, 10000);
						// Resets the completion event so the next Receive waits for fresh data.
						ws.ReceiveDone.Reset();
						if (ws.ReceiveError)
						{
							WebSocketConnection.Disconnect(ws, 2000);
							ws = null;
							StartFullReconnect("receive error");
							break;
						}
						if (message != null)
						{
							// The prefix records which read step produced lastMessageRead; that
							// text is URL-encoded into error report 691 if the thread fails.
							string prefix = "header:";
							switch (rState)
							{
							case ChatServer.READ_STATE.READ_HEADER:
								prefix = "header:";
								break;
							case ChatServer.READ_STATE.READ_HEADER_EXT:
								prefix = "header_ext:";
								break;
							case ChatServer.READ_STATE.READ_BODY:
								prefix = "payload:";
								break;
							default:
								prefix = "error:";
								break;
							}
							try
							{
								lastMessageRead = prefix + Encoding.UTF8.GetString(message.byteData, 0, message.totalBytesRead);
							}
							catch
							{
							}
						}
						switch (rState)
						{
						case ChatServer.READ_STATE.READ_HEADER:
							size = HandleReadHeader(message, ref frame, ref rState);
							break;
						case ChatServer.READ_STATE.READ_HEADER_EXT:
							size = HandleReadExtendedHeader(message, ref frame, ref rState);
							break;
						case ChatServer.READ_STATE.READ_BODY:
							size = HandleReadBody(message, ref frame, ref rState);
							break;
						}
					}
				}
				catch (ThreadAbortException)
				{
					ErrorManager.LogMessage(3, logHeader + "Receive thread aborted.");
				}
				catch (Exception ex)
				{
					// A ThreadAbortException from Terminate is caught above and only logged; other
					// exceptions end the thread without starting a reconnect, so subscribers are
					// told with code 80103.
					ServerErrorReporter.ReportError(691, "model_id=" + performerId + "&server=" + publicName + "&error_text=" + HttpUtility.UrlEncode(lastMessageRead));
					string text = "Unhandled exception in receive thread, exiting. Error:" + ex.Message;
					PostSubscriptionMessage("INT," + 80103 + "," + text);
					ErrorManager.LogError(1, errHeader + text);
				}
			}
			finally
			{
				ErrorManager.LogMessage(5, logHeader + "Exiting Listen thread.");
			}
		}

		private void StartFullReconnect(string reason)
		{
			lock (reconnectLock)
			{
				// A second caller that finds a reconnect in progress only logs; the flag stays set
				// until ReconnectProc's finally block clears it.
				if (!reconnecting)
				{
					reconnecting = true;
					if (!terminating)
					{
						reconnectThread = new Thread(ReconnectProc);
						reconnectThread.Name = "CS Reconnect Full " + publicName;
						// Subscribers get code 80104 before the thread runs, then 80106 or 80101
						// from ReconnectProc when it finishes.
						PostSubscriptionMessage("INT," + 80104 + ",CS_FULL_RECONNECT");
						reconnectThread.Start();
						ChatUtil.ReportCommonError(690, "model_id=" + performerId + "&server=" + publicName + "&error_text=" + HttpUtility.UrlEncode("Performer was disconnected: " + reason));
					}
					else
					{
						ErrorManager.LogError(2, errHeader + "Aborting reconnection, we're shutting down.");
					}
				}
				else
				{
					ErrorManager.LogError(2, errHeader + "Reconnection already in progress by another thread.");
				}
			}
		}

		private void ReconnectProc()
		{
			try
			{
				ErrorManager.LogError(3, "--- Entering CS ReconnectProc() ---");
				// Aborts and joins the old receive thread before ConnectPA starts a new one, so
				// two RecvProc loops never share ws.
				Terminate(true, false);
				bool connected = false;
				// Up to 10 attempts, with a 3000 ms sleep after each failure, so a connection that
				// never comes back costs about 30 seconds of sleeping before 80101 is posted.
				for (int i = 0; i < 10; i++)
				{
					if (connectType == ChatServer.CONNECT_TYPE.PA)
					{
						connected = ConnectPA(connectionPort);
					}
					else
					{
						ErrorManager.LogError(1, errHeader + "No connection-type specified!");
					}
					if (connected)
					{
						break;
					}
					Thread.Sleep(3000);
				}
				if (!connected)
				{
					ErrorManager.LogError(2, errHeader + "Full reconnection failed. " + errorMessage);
					PostSubscriptionMessage("INT," + 80101 + ",Connection problem with ChatServer, reconnection failed");
				}
				else
				{
					PostSubscriptionMessage("INT," + 80106 + ",CS_RECONNECT_FULL_SUCCESS");
					ErrorManager.LogMessage(2, logHeader + "Full reconnection succeeded");
				}
			}
			catch (ThreadAbortException)
			{
				ErrorManager.LogMessage(2, logHeader + "Reconnect thread aborted.");
			}
			finally
			{
				ErrorManager.LogError(3, "--- Exiting CS ReconnectProc() ---");
				reconnecting = false;
			}
		}

		private int HandleReadHeader(WebSocketConnection.WebSocketMessage message, ref JsonChat.Frame frame, ref ChatServer.READ_STATE state)
		{
			int result = 0;
			// A null message or an unparsable header is handled as a broken connection, not
			// skipped.
			if (message == null || (frame = JsonChat.ParseHeader(message.byteData)) == null)
			{
				WebSocketConnection.Disconnect(ws, 2000);
				ws = null;
				StartFullReconnect("parse error - header");
				state = ChatServer.READ_STATE.ERROR;
			}
			else if (frame.payloadLen >= 126)
			{
				// Standard WebSocket length coding: 127 means an 8-byte length follows, 126 a
				// 2-byte one, and any smaller value is the body size itself (for example 100 means
				// read 100 body bytes next).
				result = (frame.payloadLen == 127) ? 8 : 2;
				state = ChatServer.READ_STATE.READ_HEADER_EXT;
			}
			else
			{
				result = frame.payloadLen;
				state = ChatServer.READ_STATE.READ_BODY;
			}
			return result;
		}

		private int HandleReadExtendedHeader(WebSocketConnection.WebSocketMessage message, ref JsonChat.Frame frame, ref ChatServer.READ_STATE state)
		{
			int result = 0;
			if (message == null || !JsonChat.ParsePayloadBytes(message.byteData, ref frame))
			{
				state = ChatServer.READ_STATE.ERROR;
				WebSocketConnection.Disconnect(ws, 2000);
				ws = null;
				StartFullReconnect("parse error - extended payload");
			}
			else
			{
				state = ChatServer.READ_STATE.READ_BODY;
				// Uses the larger of the two lengths; for example, payloadLen 126 and
				// extendedPayload 300 gives a 300-byte body read.
				result = ((frame.payloadLen > frame.extendedPayload) ? frame.payloadLen : frame.extendedPayload);
			}
			return result;
		}

		private int HandleReadBody(WebSocketConnection.WebSocketMessage message, ref JsonChat.Frame frame, ref ChatServer.READ_STATE state)
		{
			int result = 0;
			string text = "";
			try
			{
				// A decode failure leaves text empty, and the parse result then decides whether to
				// reconnect.
				text = Encoding.UTF8.GetString(message.byteData, 0, message.totalBytesRead);
			}
			catch
			{
			}
			Common.Chat.Messages.Message info = JsonChat.ParseMessageInfo(text);
			if (info == null)
			{
				state = ChatServer.READ_STATE.ERROR;
				WebSocketConnection.Disconnect(ws, 2000);
				ws = null;
				StartFullReconnect("parse error - payload");
			}
			else
			{
				// Type "0" marks a request from the server; anything else is taken as a response
				// to a command this side sent.
				if (info.Type == "0")
				{
					HandleRequest(info, text);
				}
				else
				{
					HandleResponse(info, text);
				}
				// Clears the frame and asks for a 2-byte read so the loop starts on the next frame
				// header.
				frame = null;
				result = 2;
				state = ChatServer.READ_STATE.READ_HEADER;
			}
			return result;
		}

		private void HandleRequest(Common.Chat.Messages.Message msg, string json)
		{
			// Command 1100 gets an automatic success reply carrying the request's command and
			// sequence, sent before subscribers see the message.
			if (msg.CommandInt == 1100)
			{
				Common.Chat.Messages.GenericResponsePayload payload = new Common.Chat.Messages.GenericResponsePayload
				{
					Success = "True"
				};
				byte[] command = JsonChat.CreateResponse(msg.Command, msg.Sequence, payload);
				SendCommand(command);
			}
			PostSubscriptionMessage(json);
		}

		private void HandleResponse(Common.Chat.Messages.Message msg, string json)
		{
			PostSubscriptionMessage(json);
		}

		public bool SendCommand(byte[] command)
		{
			// Copies the field into a local so a reconnect that clears this.ws mid-call cannot
			// cause a null dereference; with no connection it returns false without sending.
			WebSocketConnection ws = this.ws;
			if (ws == null)
			{
				return false;
			}
			// Locking on the connection object keeps sends from the receive thread and from
			// callers from interleaving on one socket.
			lock (ws)
			{
				WebSocketConnection.Send(ws, command);
				// Resets the send completion event so the next Send waits for its own completion.
				ws.SendDone.Reset();
				bool sendError = ws.SendError;
				if (sendError)
				{
					WebSocketConnection.Disconnect(ws, 2000);
					this.ws = null;
					StartFullReconnect("send error");
				}
				return !sendError;
			}
		}
	}
}
