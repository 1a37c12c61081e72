/*
 * Wraps a caller-supplied Socket and turns its asynchronous Begin/End connect, disconnect, send
 * and receive calls into blocking calls with timeouts. Each static operation starts the
 * asynchronous call with the connection as its state, or a WebSocketMessage for receives. It then
 * waits on that operation's ManualResetEvent, which the callback sets after finishing the call and
 * recording any exception in the matching error flag and message. Apart from exceptions thrown by
 * BeginConnect in Connect, failures are recorded this way rather than thrown, so callers check
 * ConnectError, SendError or ReceiveError after each call. Receives either fill an exact byte
 * count or read one byte at a time until a delimiter or alternate delimiter appears in the ASCII
 * text read so far.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Common.Net
{
    public class WebSocketConnection
    {
        private string host = "";
        /// <summary>
        /// Starts at -1 but is always overwritten by the constructor.
        /// </summary>
        private int token = -1;
        private int portNo;
        private Socket socket;

        /// <summary>
        /// All four events start unset. Send and Receive Reset their event before each call, but
        /// connectDone and disconnectDone are never Reset here, so once set, a later Connect or
        /// Disconnect on the same instance stops waiting at once.
        /// </summary>
        private ManualResetEvent connectDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        private ManualResetEvent disconnectDone = new ManualResetEvent(false);

        /// <summary>
        /// These flags are only ever set to true inside this class; clearing them is left to
        /// callers through the public setters.
        /// </summary>
        private bool disconnectError;
        private bool connectError;
        private bool sendError;
        private bool receiveError;

        private string disconnectErrorMessage = "";
        private string connectErrorMessage = "";
        private string sendErrorMessage = "";
        private string receiveErrorMessage = "";

        /// <summary>
        /// The socket is stored as given and is not checked; every operation below dereferences it.
        /// </summary>
        public WebSocketConnection(string host, int token, int portNo, Socket socket)
        {
            this.socket = socket;
            this.portNo = portNo;
            this.token = token;
            this.host = host;
        }

        /// <summary>
        /// Reports Socket.Connected, which reflects the state as of the socket's most recent
        /// operation, not a live check of the peer.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (socket != null && socket.Connected)
                {
                    return true;
                }
                return false;
            }
        }

        public Socket Socket
        {
            get
            {
                return socket;
            }
        }

        public ManualResetEvent ConnectDone
        {
            get
            {
                return connectDone;
            }
        }

        public ManualResetEvent SendDone
        {
            get
            {
                return sendDone;
            }
        }

        public ManualResetEvent ReceiveDone
        {
            get
            {
                return receiveDone;
            }
        }

        public string Host
        {
            get
            {
                return host;
            }
        }

        public int Token
        {
            get
            {
                return token;
            }
        }

        public int PortNo
        {
            get
            {
                return portNo;
            }
        }

        public bool ConnectError
        {
            get
            {
                return connectError;
            }
            set
            {
                connectError = value;
            }
        }

        public bool DisconnectError
        {
            get
            {
                return disconnectError;
            }
            set
            {
                disconnectError = value;
            }
        }

        public string ConnectErrorMessage
        {
            get
            {
                return connectErrorMessage;
            }
            set
            {
                connectErrorMessage = value;
            }
        }

        public bool SendError
        {
            get
            {
                return sendError;
            }
            set
            {
                sendError = value;
            }
        }

        public bool ReceiveError
        {
            get
            {
                return receiveError;
            }
            set
            {
                receiveError = value;
            }
        }

        /// <summary>
        /// Blocks for up to timeout milliseconds (10000 by default). On timeout it only records the
        /// error; the pending connect is not cancelled, so ConnectCallback may still run later and
        /// set the event or overwrite the message.
        /// </summary>
        public static void Connect(IPEndPoint remoteEP, WebSocketConnection connection, int timeout = 10000)
        {
            connection.Socket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), connection);
            if (!connection.ConnectDone.WaitOne(timeout, false))
            {
                connection.connectError = true;
                connection.connectErrorMessage = "Connection timeout reached.";
            }
        }

        /// <summary>
        /// The event is set on both success and failure, so Connect wakes as soon as the attempt
        /// ends rather than waiting out the full timeout.
        /// </summary>
        public static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                connection.socket.EndConnect(ar);
                connection.connectDone.Set();
            }
            catch (Exception ex)
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                connection.connectError = true;
                connection.connectErrorMessage = ex.Message;
                connection.connectDone.Set();
            }
        }

        /// <summary>
        /// Shutdown runs first so both directions stop before the disconnect. Passing false to
        /// BeginDisconnect means the socket cannot be reused. If Shutdown throws, BeginDisconnect
        /// never starts and the exception message is recorded instead.
        /// </summary>
        public static void Disconnect(WebSocketConnection connection, int timeout = 2000)
        {
            try
            {
                connection.socket.Shutdown(SocketShutdown.Both);
                connection.socket.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), connection);

                if (!connection.disconnectDone.WaitOne(timeout, false))
                {
                    connection.disconnectError = true;
                    connection.disconnectErrorMessage = "Disconnection timeout.";
                }

            }
            catch (Exception ex)
            {
                connection.disconnectError = true;
                connection.disconnectErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// EndDisconnect rethrows any failure of the disconnect; either way the event is set so
        /// Disconnect stops waiting.
        /// </summary>
        public static void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                connection.socket.EndDisconnect(ar);
                connection.disconnectDone.Set();
            }
            catch (Exception ex)
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                connection.disconnectError = true;
                connection.disconnectErrorMessage = ex.Message;
                connection.disconnectDone.Set();
            }

        }

        /// <summary>
        /// Locking on the socket serializes senders, so a second thread cannot Reset sendDone while
        /// the first is still waiting on it. Unlike the string overload, this wait has no timeout
        /// and blocks until SendCallback sets the event.
        /// </summary>
        public static void Send(WebSocketConnection connection, byte[] byteData)
        {
            try
            {
                lock (connection.socket)
                {
                    connection.sendDone.Reset();
                    connection.Socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), connection);
                    connection.SendDone.WaitOne();
                }
            
                
            }
            catch (Exception ex)
            {
                connection.sendError = true;
                connection.sendErrorMessage = ex.Message;
            }

        }

        /// <summary>
        /// The text is encoded as UTF-8, so the byte count can exceed data.Length for non-ASCII
        /// characters. A timeout sets sendError but leaves sendErrorMessage unchanged.
        /// </summary>
        public static void Send(WebSocketConnection connection, string data, int timeout=10000)
        {
            try
            {
                byte[] byteData = Encoding.UTF8.GetBytes(data);

                lock (connection.socket)
                {
                    connection.sendDone.Reset();
                    connection.Socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), connection);
                    
                    if (!connection.SendDone.WaitOne(timeout, false))
                    {
                        connection.sendError = true;
                    }
                }
            }
            catch (Exception ex)
            {
                connection.sendError = true;
                connection.sendErrorMessage = ex.Message;
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread; setting sendDone in both paths is what releases the
        /// waiting Send.
        /// </summary>
        public static void SendCallback(IAsyncResult ar)
        {
            try
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                int bytesSent = connection.Socket.EndSend(ar);
                
                //if sent 0, looks like connection was terminated, we should mark its is disconnected.
                if (bytesSent==0) {
                    connection.SendError = true;
                }
                connection.sendDone.Set();
            }
            catch (Exception ex)
            {
                WebSocketConnection connection = (WebSocketConnection)ar.AsyncState;
                connection.sendErrorMessage = ex.Message;
                connection.sendError = true;
                connection.sendDone.Set();
            }
        }

        /// <summary>
        /// Allocates a buffer of exactly numBytes and lets ReceiveCallback keep reading until it is
        /// full. On timeout it returns null even if some bytes arrived, and a null return always
        /// means ReceiveError was set.
        /// </summary>
        public static WebSocketMessage Receive(WebSocketConnection connection, int numBytes, int timeout=10000)
        {
            try {
                WebSocketMessage msg = new WebSocketMessage();
                msg.connection = connection;
                msg.numBytes = numBytes;
                msg.byteData = new byte[msg.numBytes];
                msg.delimiter = null;
                connection.receiveDone.Reset();
                connection.socket.BeginReceive(msg.byteData, 0, msg.numBytes, SocketFlags.None, new AsyncCallback(ReceiveCallback), msg);
                if (!connection.receiveDone.WaitOne(timeout, false))
                {
                    connection.receiveErrorMessage = "Receive timeout.";
                    connection.ReceiveError = true;
                    return null;

                }


                
                return msg;
            } catch (Exception ex) {
                connection.receiveErrorMessage = ex.Message;
                connection.ReceiveError = true;
                // Setting the event here leaves it signalled. This does not affect the next
                // Receive, because each call Resets it before starting.
                connection.receiveDone.Set();
                return null;
            }
        }

        /// <summary>
        /// Reads one byte per call into a buffer of maxLen bytes until the text read so far
        /// contains delimiter or, failing that, delimiter_alt. Unlike the exact-count overload, a
        /// timeout still returns the message if at least one byte arrived, so callers must check
        /// ReceiveError to tell a partial read from a complete one.
        /// </summary>
        public static WebSocketMessage Receive(WebSocketConnection connection, int maxLen, char[] delimiter, char[] delimiter_alt, int timeout=10000)
        {
            try
            {
                WebSocketMessage msg = new WebSocketMessage();
                msg.connection = connection;
                // A length of 1 makes each read deliver a single byte, so reading stops right
                // after the delimiter's last byte and does not consume data beyond it.
                msg.numBytes = 1;
                msg.byteData = new byte[maxLen];
                msg.delimiter = delimiter;
                msg.delimiter_alt = delimiter_alt;
                connection.receiveDone.Reset();
                connection.socket.BeginReceive(msg.byteData, 0, msg.numBytes, SocketFlags.None, new AsyncCallback(ReceiveCallback), msg);
                if (!connection.receiveDone.WaitOne(timeout,false))
                {
                    connection.receiveErrorMessage = "Receive timeout.";
                    connection.receiveError = true;
                    if (msg!=null && msg.totalBytesRead>0)
                    {
                        return msg;

                    }
                    else
                    {
                        return null;
                    }
                }



                return msg;
            }
            catch (Exception ex)
            {
                connection.receiveErrorMessage = ex.Message;
                connection.ReceiveError = true;
                return null;
            }
        }

        /// <summary>
        /// Handles both receive modes. Each completion either signals receiveDone or issues another
        /// BeginReceive with the same message, so one Receive call can span many callbacks.
        /// </summary>
        public static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {

                WebSocketMessage msg = (WebSocketMessage)ar.AsyncState;
                WebSocketConnection connection = msg.connection;
                int bytesRead = connection.socket.EndReceive(ar);
                // Zero bytes from EndReceive means the peer closed its side, so the receive ends
                // with an error instead of reading again.
                if (bytesRead < 1)
                {
                    connection.receiveErrorMessage = "Empty receive.";
                    connection.ReceiveError = true;
                    connection.ReceiveDone.Set();

                } else {

                    if (msg.delimiter != null)
                    {
                        msg.totalBytesRead += bytesRead;

                        StringBuilder sb = new StringBuilder();
                        // Every byte read so far is decoded again as ASCII on each callback, so
                        // the delimiter search always rescans from the start of the buffer.
                        sb.Append(Encoding.ASCII.GetString(msg.byteData, 0, msg.totalBytesRead));
                        string tempstr = sb.ToString();

                        bool match = true;
                        bool match_alt = true;

                        // Slides a window of the delimiter's length over the text. j is the
                        // window's start and i its end. For a delimiter of "\r\n" and text
                        // "ab\r\n", i runs from 1 to 3, and the window at j=2 matches, giving
                        // delimPosition 2.
                        if (msg.totalBytesRead >= msg.delimiter.Length)
                        {

                            int j = 0;

                            for (int i = msg.delimiter.Length - 1; i < tempstr.Length; i++)
                            {
                                match = true;
                                string tempsubstr = tempstr.Substring(j, msg.delimiter.Length);
                                for (int k = 0; k < msg.delimiter.Length; k++)
                                {
                                    if (tempsubstr[k] != msg.delimiter[k])
                                    {
                                        match = false;
                                        break;
                                    }
                                }

                                if (match)
                                {

                                    msg.delimPosition = j;
                                    break;
                                }
                                j++;
                            }

                        }
                        else
                        {
                            match = false;
                        }

                        // The alternate delimiter is searched only when the primary did not match.
                        // When both could match, the primary's position is the one kept.
                        if (!match && msg.delimiter_alt != null && msg.totalBytesRead >= msg.delimiter_alt.Length)
                        {

                            int j = 0;

                            for (int i = msg.delimiter_alt.Length - 1; i < tempstr.Length; i++)
                            {
                                match_alt = true;
                                string tempsubstr = tempstr.Substring(j, msg.delimiter_alt.Length);
                                for (int k = 0; k < msg.delimiter_alt.Length; k++)
                                {
                                    if (tempsubstr[k] != msg.delimiter_alt[k])
                                    {
                                        match_alt = false;
                                        break;
                                    }
                                }

                                if (match_alt)
                                {

                                    msg.delimPosition = j;
                                    break;
                                }
                                j++;
                            }
                        }
                        else
                        {
                            match_alt = false;
                        }

                        // A match on either delimiter ends the receive. Otherwise the next single
                        // byte is requested at offset totalBytesRead, so the buffer fills
                        // contiguously.
                        if (match)
                        {
                            msg.connection.ReceiveDone.Set();
                        }
                        else if (match_alt)
                        {
                            msg.connection.ReceiveDone.Set();
                        }
                        else
                        {
                            //keep reading
                            connection.socket.BeginReceive(msg.byteData, msg.totalBytesRead, 1, SocketFlags.None, new AsyncCallback(ReceiveCallback), msg);
                        }
                    }
                    else
                    {
                        // A read can return fewer bytes than asked, so the remainder is requested
                        // at the current offset. For numBytes 10 and a first read of 4, the next
                        // request is 6 bytes at offset 4.
                        msg.totalBytesRead += bytesRead;
                        if (msg.totalBytesRead == msg.numBytes)
                        {
                            msg.connection.ReceiveDone.Set();
                        }
                        else
                        {
                            connection.socket.BeginReceive(msg.byteData, msg.totalBytesRead, msg.numBytes - msg.totalBytesRead, SocketFlags.None, new AsyncCallback(ReceiveCallback), msg);
                        }
                    }
                    

                }
                
            }
            catch (Exception ex)
            {
                // Any exception, including one from a chained BeginReceive, ends the whole
                // receive: the error is recorded and the waiting Receive is released.
                WebSocketMessage msg = (WebSocketMessage)ar.AsyncState;
                msg.connection.receiveErrorMessage = ex.Message;
                msg.connection.receiveError = true;
                msg.connection.receiveDone.Set();
            }
        }

        /// <summary>
        /// Carries the state of one receive across callbacks. numBytes is the target count in exact
        /// mode and 1 in delimiter mode; delimPosition is the index, in the decoded text, of the
        /// first character of whichever delimiter matched.
        /// </summary>
        public class WebSocketMessage
        {
            public WebSocketConnection connection;
            public int delimPosition;
            public char[] delimiter;
            public char[] delimiter_alt;
            public int totalBytesRead;
            public int numBytes;
            public byte[] byteData;
        }
    }

    
}
