/*
 * Keeps named socket connections to one host and sends and receives over them by name. Connect
 * stores a SocketConnection from SocketFactory in a Hashtable under the given name, replacing any
 * earlier one. Send and Receive look the name up and fail if it is absent or not connected. Query
 * is a Send followed by a Receive. Disconnect closes the connection and removes the name. Every
 * method catches its own exceptions, stores a message in errorMessage, logs it and returns false
 * instead of throwing.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

using Common.Util;

namespace Common.Net
{
	public class Server : Common.App.IErrorable
	{
		/// <summary>
		/// The one address used for every connection; the constructor without a port leaves
		/// connectPort at 0.
		/// </summary>
		protected IPAddress hostIP;
		protected int connectPort;
		/// <summary>
		/// Maps socket name to SocketConnection; the Hashtable indexer returns null for an unknown
		/// name, which every lookup below checks for.
		/// </summary>
		protected Hashtable socketConnections = new Hashtable();
		/// <summary>
		/// Each failing call overwrites this, and successful calls leave it unchanged, so it can
		/// hold a message from an earlier failure.
		/// </summary>
		protected string errorMessage = "";

		public Server(IPAddress hostIP, int connectPort)
		{
			this.hostIP = hostIP;
			this.connectPort = connectPort;
		}

		public Server(IPAddress hostIP)
		{
			this.hostIP = hostIP;
		}

		public IPAddress HostIP
		{
			get { return hostIP; }
		}

		public int ConnectPort
		{
			get { return connectPort; }
			set { connectPort = value; }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
		}

		protected SocketConnection GetConnection(string socketName)
		{
			return (SocketConnection)socketConnections[socketName];
		}

		public bool Connect(string socketName)
		{
			// Uses the default port with timeout 1000000 and blocking mode.
			return Connect(socketName, connectPort, 1000000, true);
		}

		public bool Connect(string socketName, int port)
		{
			return Connect(socketName, port, 1000000, true);
		}

		public virtual bool Connect(string socketName, int port, int timeout)
		{
			return Connect(socketName, port, timeout, true);
		}

		/// <summary>
		/// Any connection already under this name is removed and closed first, so Hashtable.Add
		/// below cannot hit a duplicate key. If creation then fails or throws, the name is left
		/// with no connection.
		/// </summary>
		public bool Connect(string socketName, int port, int timeout, bool block)
		{
			bool success = false;

			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null)
				{
					socketConnections.Remove(socketName);
					if (socketConnection.IsConnected)
					{
						socketConnection.Disconnect();
					}
				}

				// A null result from the factory is a failure without an exception, so only
				// errorMessage is set and nothing is logged.
				socketConnection = SocketFactory.CreateConnection(port, hostIP, block);
				if (socketConnection == null)
				{
					this.errorMessage = "SocketFactory.CreateConnection() failed.";
				}
				else
				{
					socketConnection.TimeOut = timeout;
					socketConnection.Blocking = block;
					socketConnections.Add(socketName, socketConnection);
					success = true;
				}
			}
			catch (ObjectDisposedException ode)
			{
				this.errorMessage = "ObjectDisposedException when creating SocketConnection for server " + this.hostIP + ":" + port + ". " + ode.Message + " (source: " + ode.Source + ")";
				ErrorManager.LogError(4, errorMessage);
			}
			catch (SocketException se)
			{
				this.errorMessage = "SocketException when creating SocketConnection for server " + this.hostIP + ":" + port + ". " + se.Message + " (error# " + se.ErrorCode + ")";
				ErrorManager.LogError(5, errorMessage);
			}
			catch (Exception e)
			{
				this.errorMessage = "Exception when creating SocketConnection for server " + this.hostIP + ":" + port + ". " + e.Message + " (source: " + e.Source + ")";
				ErrorManager.LogError(1, errorMessage);
			}

			return success;
		}

		/// <summary>
		/// Receive is skipped when Send fails, and response is then empty.
		/// </summary>
		public bool Query(string socketName, string request, string eolMarker, out string response)
		{
			bool result = Send(socketName, request);
			response = "";
			if (!result)
				return result;

			return Receive(socketName, eolMarker, out response);
		}

		public bool Send(string socketName, string message)
		{
			bool success = false;

			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null && socketConnection.IsConnected)
				{
					success = socketConnection.SendData(message);
				}
				else
				{
					this.errorMessage = "Send failed, socket not connected.";
				}
			}
			catch (ObjectDisposedException ode)
			{
				this.errorMessage = "ObjectDisposedException when sending data to " + socketName + ". " + ode.Message;
				ErrorManager.LogError(4, errorMessage);
			}
			catch (SocketException se)
			{
				this.errorMessage = "SocketException when sending data to " + socketName + ". " + se.Message + " (error# " + se.ErrorCode + ")";
				ErrorManager.LogError(5, errorMessage);
			}
			catch (Exception e)
			{
				this.errorMessage = "Exception when sending data to " + socketName + ". " + e.Message;
				ErrorManager.LogError(1, errorMessage);
			}

			return success;
		}

		/// <summary>
		/// Same lookup and error handling as the string overload, but sends raw bytes.
		/// </summary>
		public bool Send(string socketName, byte[] data)
		{
			bool success = false;

			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null && socketConnection.IsConnected)
				{
					success = socketConnection.SendData(data);
				}
				else
				{
					this.errorMessage = "Send failed, socket not connected.";
				}
			}
			catch (ObjectDisposedException ode)
			{
				this.errorMessage = "ObjectDisposedException when sending bytes to " + socketName + ". " + ode.Message;
				ErrorManager.LogError(4, errorMessage);
			}
			catch (SocketException se)
			{
				this.errorMessage = "SocketException when sending bytes to " + socketName + ". " + se.Message + " (error# " + se.ErrorCode + ")";
				ErrorManager.LogError(5, errorMessage);
			}
			catch (Exception e)
			{
				this.errorMessage = "Exception when sending bytes to " + socketName + ". " + e.Message;
				ErrorManager.LogError(1, errorMessage);
			}

			return success;
		}

		/// <summary>
		/// Appends successive GetData reads until the accumulated text ends with eolMarker or a
		/// read comes back empty. For example, with "&lt;/resp&gt;", the chunks "&lt;resp&gt;a" and
		/// "&lt;/resp&gt;" stop after the second read. An empty first read still returns true with
		/// an empty response.
		/// </summary>
		public bool Receive(string socketName, string eolMarker, out string response)
		{
			bool success = false;
			response = "";

			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null && socketConnection.IsConnected)
				{
					string recdData = socketConnection.GetData(eolMarker);
					success = true;

					// Only process if there is a response
					if (recdData.Length == 0 || eolMarker.Length == 0)
					{
						response = recdData;
					}
					else
					{
						while (recdData.Length > 0)
						{
							response += recdData;
							// Testing the accumulated text rather than the last chunk finds a
							// marker split across two reads.
							if (response.Length >= eolMarker.Length && response.Substring(response.Length-eolMarker.Length, eolMarker.Length).CompareTo(eolMarker) == 0)
							{
								// End of Response 
								break;
							}
							else
							{
								recdData = socketConnection.GetData(eolMarker);
							}
						}
					}
				}
				else
				{
					this.errorMessage = "Receive failed, socket not connected.";
					ErrorManager.LogError(5, errorMessage);
				}
			}
			catch (ObjectDisposedException ode)
			{
				success = false;
				this.errorMessage = "ObjectDisposedException when receiving data from " + socketName + ". " + ode.Message;
				ErrorManager.LogError(4, errorMessage);
			}
			catch (SocketException se)
			{
				success = false;
				this.errorMessage = "SocketException when receiving data from " + socketName + ". " + se.Message + " (error# " + se.ErrorCode + ")";
				ErrorManager.LogError(5, errorMessage);
			}
			catch (Exception e)
			{
				success = false;
				this.errorMessage = "Exception when receiving data from " + socketName + ". " + e.Message;
				ErrorManager.LogError(1, errorMessage);
			}

			return success;
		}

		/// <summary>
		/// Reads until bytesToGet bytes have arrived or a read returns nothing, asking each time
		/// only for the remainder. For example, with 100 wanted and 60 received, the next read asks
		/// for 40. Can return true with fewer bytes than requested.
		/// </summary>
		public bool Receive(string socketName, int bytesToGet, out byte[] response)
		{
			bool success = false;
			response = null;

			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null && socketConnection.IsConnected)
				{
					response = socketConnection.GetDataBytes("", bytesToGet);
					success = true;

					while (response.Length != 0 && response.Length < bytesToGet)
					{
						// don't request more than is left to get
						byte[] recdData = socketConnection.GetDataBytes("", bytesToGet - response.Length);
						if (recdData.Length == 0)
						{
							// End of Response 
							break;
						}

						// append whatever we got to response
						response = this.AddByteArray(response, recdData);
					}
				}
				else
				{
					this.errorMessage = "Receive failed, socket not connected.";
					ErrorManager.LogError(5, errorMessage);
				}
			}
			catch (ObjectDisposedException ode)
			{
				success = false;
				this.errorMessage = "ObjectDisposedException when receiving bytes from " + socketName + ". " + ode.Message;
				ErrorManager.LogError(4, errorMessage);
			}
			catch (SocketException se)
			{
				success = false;
				this.errorMessage = "SocketException when receiving bytes from " + socketName + ". " + se.Message + " (error# " + se.ErrorCode + ")";
				ErrorManager.LogError(5, errorMessage);
			}
			catch (Exception e)
			{
				success = false;
				this.errorMessage = "Exception when receiving bytes from " + socketName + ". " + e.Message;
				ErrorManager.LogError(1, errorMessage);
			}

			return success;
		}

		#region miscellaneous helper methods

		/// <summary>
		/// Returns a new array holding target followed by source; neither input is changed.
		/// </summary>
		private byte[] AddByteArray(byte[] target, byte[] source)
		{
			byte[] newArray = new byte[target.Length + source.Length];

			for (int i=0; i < target.Length; i++)
			{
				newArray[i] = target[i];
			}
			for (int i=0; i < source.Length; i++)
			{
				newArray[i+target.Length] = source[i];
			}
			return newArray;
		}

		#endregion

		/// <summary>
		/// Removes the name even when the connection is already closed. An unknown name does
		/// nothing, and exceptions are logged instead of thrown.
		/// </summary>
		public void Disconnect(string socketName)
		{
			try
			{
				SocketConnection socketConnection = (SocketConnection)socketConnections[socketName];
				if (socketConnection != null)
				{
					socketConnections.Remove(socketName);
					if (socketConnection.IsConnected)
					{
						socketConnection.Disconnect();
					}
				}
			}
			catch (Exception e)
			{
				ErrorManager.LogError(2, "Exception when disconnecting socket " + socketName + ". " + e.Message);
			}
		}
	}
}
