using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Util;
using Common.Chat;

//***************************************************************************************
///<summary>
/// TCP/IP Socket classes
///
/// These classes provide an Object model for client connections and for listening on a port.
/// SocketObject
///   |--SocketConnection
///   |--SocketListener
/// </summary>
//***************************************************************************************
namespace Common.Net
{
//==========================================================================================================
///<summary>
/// Super class for Object structure
/// For now - does not offer much more than Socket provides
/// </summary>
//==========================================================================================================
    public class SocketObject
    {
	#region Data Members
        ///<summary>
        /// Variable to hold port number the socket is listening on
        ///</summary>
        public int PortNo
        {
            get
            {
                return this.portNo;
            }
        }
		protected int portNo;

		///<summary>
		/// Variable to hold object reference to the .NET Socket
		///</summary>
        public Socket Socket
        {
            get
            {
                return this.socket;
            }
        }
		protected Socket socket;					// .NET Socket class

		///<summary>
		/// Used to indicate if a timed select model should be used
		/// for sockets. true= use timeout; false= indefinite timeout
		///</summary>
        protected bool timedSelect;

        ///<summary>
		/// Variable to store Time Out Value in Micro Seconds used for timed Select Model
		///
		/// NOTE: /!\ IMPORTANT /!\ Enable timedSelect first before setting it to a valid value or default value will be used
		///</summary>
		protected int timeOut = -1;
	#endregion

	#region Constructors
		///<summary>
		/// Constructor
		///
		/// Do not create a basic SocketObject.
		///</summary>
		/// <param name="portNo">Port the socket is listening for or connected to</param>
		/// <param name="socket">.NET Socket Object</param>
		protected SocketObject( int portNo, Socket socket ) :
		this( portNo, socket, false)
		{}

		///<summary>
		/// Constructor
		///
		/// Do not create a basic SocketObject.
		///</summary>
		/// <param name="portNo">Port the socket is listening for or connected to</param>
		/// <param name="socket">.NET Socket Object</param>
		/// <param name="useTimedSelect">Specifies which Select-MODEL to use</param>
		protected SocketObject( int portNo, Socket socket, bool useTimedSelect )
		{
			this.portNo = portNo;
			this.socket = socket;
            this.timedSelect = useTimedSelect;
		}
	#endregion

	#region Properties
    public bool Blocking
    {
        get
        {
            if( socket == null )
            {
                return false;
            }
            else
            {
                return socket.Blocking;
            }
        }
        set
        {
            if( socket != null )
            {
                socket.Blocking = value;
            }
        }
    }

    ///<summary>
    /// Used to specify the time out of sockets
    /// timedSelect == true:  use this timeout vaule 
    /// timedSelect == false: this timeout value is ignored
    /// </summary>
    public int TimeOut
    {
        get
        {
            return timeOut;
        }
        set
        {
            timeOut = value;

			if( value > 0 )
			{
				// A positive timeout enables the timed select; never clear a set flag.
				timedSelect = true;
			}
        }
    }

    /// <summary>
    /// Determins how Select operations are handled
    /// true: all select ops have a resolvability time limit imposed by TimeOut
    /// false: there is no time limit 
    /// </summary>
    public bool TimedSelect
    {
        get
        {
            return timedSelect;
        }
        set
        {
            timedSelect = value;
        }
    }
	#endregion

	#region Methods
	///<summary>
	/// Disconnect existing socket connection
	///</summary>
	public void Disconnect()
    {
        if( socket != null )
        {
            socket.Close();
        }
    }
	#endregion
    };

//==========================================================================================================
///<summary>
/// This class existing Connections to a remote machine.
/// </summary>
//==========================================================================================================
    public class SocketConnection : SocketObject
    {
        public SocketConnection( int portNo, Socket socket ) 
        : base( portNo, socket, false )
        {}

        public SocketConnection( int portNo, Socket socket, bool useTimedSelect ) 
        : base( portNo, socket, useTimedSelect )
        {}

    #region Data Members
        ///<summary>
        /// Variable to specify time to connect to remote host in ticks
        /// Set in SocketFactory
        ///</summary>
        public long TimeToConnect
        {
            get
            {
                return timeToConnect;
            }
			set
			{
				timeToConnect = value;
			}
        }
        private long timeToConnect = -1;

        ///<summary>
        /// Determins if data string encoding used is UTF8 vs Default .NET encoding
        ///</summary>
        public bool UseUtf8
        {
            get
            {
                return useUtf8;
            }
            set
            {
                useUtf8 = value;
            }
        }
        private bool useUtf8 = true;
    #endregion

    #region Properties
		///<summary>
		/// Query method to check if connection remains established
		///</summary>
        public bool IsConnected
        {
            get
            {
                if (socket == null) 
                {
                    return false;
                }

                return socket.Connected;
            }
        }
    #endregion

    #region Methods
        ///<summary>
        /// This methods sends a string to the remote host.
        ///</summary>
        public bool SendData( string data )
        {
            byte[] byteData;

            if (useUtf8)
            {
                byteData = System.Text.Encoding.UTF8.GetBytes(data);
            }
            else
            {
                byteData = System.Text.Encoding.Default.GetBytes(data);
            }

            return this.SendData(byteData);
        }

		///<summary>
		/// This methods sends a byte[] to the remote host.
        ///
        /// NOTE: method will not block execution - it will return after timeout
        /// if write-ability is not achieved.
		///</summary>
		public bool SendData(byte[] byteData)
		{
            bool isWritable = true;

            if (timedSelect)
            {
                // ***  use Select methods for timed transactions
                isWritable = false;
                if (this.socket.Poll(this.timeOut, SelectMode.SelectWrite))
                {
                    isWritable = true;
                }
            }

            if (isWritable)
            {
                // ***  Send Data to the remote host; a non-blocking socket may
                // ***  take only a part of it, so the rest is sent as soon as
                // ***  the socket is writable again
                int sent = this.socket.Send(byteData);
                while (sent < byteData.Length && this.socket.Poll(this.timeOut, SelectMode.SelectWrite))
                {
                    sent += this.socket.Send(byteData, sent, byteData.Length - sent, SocketFlags.None);
                }
                isWritable = (sent == byteData.Length);
            }
            else
            {
                ErrorManager.LogError(ErrorManager.ECLoggingLevel.ecllSocket, "Cannot SocketConnection.sendData(): select timed out");
            }

            return isWritable;
        }

        /// <summary>
        /// Gets data from socket layer in a non-blocking manner.
        /// </summary>
        /// <param name="eolMark">will look for string marks in returned data and
        /// truncate returned data at marker</param>
        /// <param name="bytesToGet">can indicate how many bytes to return; -1 --> everything
        /// NOTE: truncation will happen at end of line markers</param>
        /// <returns>data - empty satring if nothing is available</returns>
        public byte[] GetDataBytes(string eolMark, int bytesToGet)
        {
            int sizeAvailableData;
            int posEolMark;
            int sizeTotalData;
            int recBytes;
            byte[] retValue = new byte[0];
            bool isReadable = true;

            sizeAvailableData = this.socket.Available;

            if (timedSelect)
            {
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                isReadable = this.socket.Poll(this.timeOut, SelectMode.SelectRead);

                // ***  stop the stopwatch
                stopWatch.Stop();
                System.TimeSpan ts = stopWatch.Elapsed;
                long uSec = (long)(ts.TotalMilliseconds * 1000);
                if (this.timeOut >= 0 && uSec >= this.timeOut)
                {
                    Common.Chat.ChatManager.PollTimeOut = true;
                }
            }

            if (isReadable)
            {
                // Always get fresh available bytes
                sizeAvailableData = this.socket.Available;

                if (eolMark.Length > 0)
                {
                    // Get string based data - cannot use binary specification for buffer yet
                    byte[] returnBytes = new byte[sizeAvailableData];

                    // Get all available data
                    sizeTotalData = this.socket.Receive(returnBytes, returnBytes.Length, SocketFlags.Peek);
                    if (sizeTotalData > 0)
                    {
                        string compareString = Encoding.ASCII.GetString(returnBytes, 0, returnBytes.Length); ;

                        posEolMark = compareString.IndexOf(eolMark);
                        if (posEolMark < 0)
                        {
                            // Has no EOL mark - return all
                            posEolMark = sizeTotalData;
                        }
                        else
                        {
                            // Include EOL marker - adjust length
                            posEolMark = posEolMark + eolMark.Length;
                        }

                        // ***
                        retValue = new byte[posEolMark];

                        recBytes = this.socket.Receive(retValue, retValue.Length, SocketFlags.None);
                        // ***
                    }
                }
                else
                {
                    // Get binary data
                    if (bytesToGet <= 0 || bytesToGet > sizeAvailableData)
                    {
                        // Get all available data
                        bytesToGet = sizeAvailableData;
                    }

                    retValue = new byte[bytesToGet];
                    recBytes = socket.Receive(retValue, retValue.Length, SocketFlags.None);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Get bytes from the data socket.
        /// This method represents the main usage of this method, other signatures can be found below
        /// </summary>
        /// <param name="bytesToGet">can indicate how many bytes to return; -1 --> everything</param>
        /// <returns>The data of the socket as bytes</returns>
        public byte[] GetDataBytes(int bytesToGet)
        {
            return GetDataBytes("", bytesToGet);
        }

        /// <summary>
        /// Get data from a socket for client-server communications
        /// </summary>
        public string GetData(string eolMark, int bytesToGet)
        {
            byte[] data;
            data = GetDataBytes(eolMark, bytesToGet);

            if (!useUtf8)
            {
                return System.Text.Encoding.Default.GetString(data, 0, data.Length);
            }
            else
            {
                return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Get data from a socket for client-server communications
        /// </summary>
        public string GetData(string eolMark)
        {
            return GetData(eolMark, 0);
        }
    #endregion
    };

//==========================================================================================================
///<summary>
/// Convenience class for creation of Sockets
/// </summary>
//==========================================================================================================
    public class SocketFactory
    {
        public SocketFactory()
        {}

		///<summary>
		/// Create a server side listening Socket
		///</summary>
	#region CreateListenPort
        static public SocketListener CreateListenPort()
        {
            return CreateListenPort(0);
        }

        static public SocketListener CreateListenPort(int portNo)
        {
			SocketListener sc = null;

			return sc;
		}
	#endregion

	#region CreateConnection
        ///<summary>
        /// Initiate a client side connection with supplied parameters
        ///</summary>
        static public SocketConnection CreateConnection(int portNo, IPAddress hostAddress)
        {
            return CreateConnection(portNo, hostAddress, true);
        }

        static public SocketConnection CreateConnection(int portNo, IPAddress hostAddress, bool block)
        {
			SocketConnection sc = null;
            Socket sCon = null;

            DateTime start = DateTime.Now;

			// Create an IPEndPoint on the remote host for remote connections
            try
            {
                IPEndPoint remoteEndPoint = new IPEndPoint(hostAddress, portNo);

                // Create an TCP/IP Socket
                sCon = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                sCon.Connect( remoteEndPoint );
                sCon.Blocking = block;

                if (sCon.Connected)
                {
                    // for some reason all set to 0 causes problems for Select stmt.
                    sc = new SocketConnection(portNo, sCon);
                    DateTime connected = DateTime.Now;
                    sc.TimeToConnect = connected.Ticks - start.Ticks;
                }
		    }
		    catch (SocketException socketErr)
		    {
                if (sCon != null)
                {
                    sCon.Close();
                }
                throw(new SocketException(socketErr.ErrorCode));
			}

			return sc;
		}	
	#endregion

	#region CompleteIncoming
        static public SocketConnection CompleteIncoming(int socketID)
        {
			SocketConnection sc = null;

            return sc;
		}
	#endregion
    };

//==========================================================================================================
///<summary>
/// Class used for managing Listening Ports - used on side of servers
/// </summary>
//==========================================================================================================
    public class SocketListener : SocketObject
    {
        public SocketListener( int portNo, Socket socket ) : 
			this( portNo, socket, false)
		{}

        public SocketListener( int portNo, Socket socket, bool useTimedSelect ) :
        base( portNo, socket, useTimedSelect )
        {}

		///<summary>
		///Hands A SocketConnection away when there's a new request.
		///</summary>
		public SocketConnection AcceptIncoming()
        {
            SocketConnection sc = null;

            // ***  returns SocketApp - for further communications
            Socket accepted = this.socket.Accept();

            if (accepted != null)
            {
                // for some reason all set to 0 causes problems for Select stmt.
                sc = new SocketConnection(0, accepted);
            }

            return sc;
        }
    };
}
