using System;
using System.Collections;

namespace Common.Net
{
    ///<summary>
    /// Class containing a list of clusters. This is created by the master server
    /// and sent to the client when the client requests the list of clusters.
    /// The client will request the clusters each time the server list is refreshed.
    /// The master server will send a GUID with each list of clusters sent to the client
    /// and the client will send that GUID with each request for the server list to
    /// ensure that the latest list of clusters are used. This way the master server
    /// can shift servers around from one cluster to another without having to restart
    /// the clients.
    ///</summary>
    ///<remarks>
    /// This class stores a list of server clusters and the list of servers
    /// in each cluster.
    ///</remarks>

	public class ServerCluster : IEnumerable
    {
		private class ServerClusterEnumerator : IEnumerator 
		{
			private ServerCluster sc;

			private int position = -1;

			public ServerClusterEnumerator(ServerCluster sc) 
			{
				this.sc = sc;
			}

			public bool MoveNext() 
			{
				if (position < sc.servers.Count - 1) 
				{
					position++;
					return true;
				} 
				else 
				{
					return false;
				}
		}

			public void Reset() 
			{
				position = -1;
			}

			public Object Current 
			{
				get 
				{
					int i = 0;
					foreach (string name in sc.servers.Keys) 
					{
						if (i == position) 
						{
							return sc.servers[name];
						}
						i++;
					}
					throw new InvalidOperationException("Cannot find current object for this IEnumerator");
				}
			}
		}
		/// <summary>
		/// An hashtanble containing the name of the server as a key and and instance of the ServerInfo
		/// class containing the accessability and IPAddress of a server.
		/// </summary>
		private Hashtable servers;

		/// <summary>
		/// The id of the cluster.
		/// </summary>
		private int locationId;

		/// <summary>
		/// Human readable string to identify this cluster to the user.
		/// </summary>
		private string locationName = "";

        /// <summary>
        /// Create an instance of the ServerCluster
        /// </summary>
        /// <param name="id">Location Number</param>
        /// <param name="name">Location Name</param>
		public ServerCluster(int id, String name)
		{
			servers = new Hashtable();
			locationId = id;
			locationName = name;
		}

        ///<remarks>
        /// Property for location id
        ///</remarks>
		public int LocationID
		{
			get
			{
				return locationId;
			}
			set
			{
				locationId = value;
			}
		}

		public string LocationName
		{
			get
			{
				return locationName;
			}
			set
			{
				locationName = value;
			}
		}

        /// <summary>
        /// The number of items in this collection
        /// </summary>
        public int Count
        {
            get
            {
                return this.servers.Count;
            }
        }

        /// <summary>
        /// Instantiate an instance to a server in a cluster.
        /// </summary>
        /// <param name="serverName">Name of the Server</param>
        /// <param name="theServerObject">A server class containing all the info about this server</param>
        public void Add(string serverName, Object theServerObject)
        {
            this.servers.Add(serverName, theServerObject);
        }

        /// <summary>
        /// Remove an instance of a server from the collection.
        /// </summary>
        /// <param name="serverName">Name of the server to remove</param>
        public void Remove(string serverName)
        {
            this.servers.Remove(serverName);
        }

		/// <summary>
		/// Get an enumerator for this collection
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new ServerClusterEnumerator(this);
		}
	}
}
