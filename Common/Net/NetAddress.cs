/*
 * Resolves a host name or address string through DNS and returns the first address listed, or null
 * when none is listed or the lookup throws, which is logged.
 */
using System;
using System.Net;
using Common.Util;

namespace Common.Net 
{   
    public class NetAddress
    {

	#region class methods
	#region GetIPAddress
    public static IPAddress GetIPAddress(string host)
    {
		IPAddress hostAddress = null;

        try
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(host);
            if (hostEntry.AddressList.Length > 0)
            {
                // This may be IPv4 or IPv6, in the resolver's order.
                hostAddress = hostEntry.AddressList[0];
            }
        }
        catch (Exception e)
        {
			Common.Util.ErrorManager.LogError(ErrorManager.ECLoggingLevel.ecllConnection, "NetAddress: Couldn't resolve host " + host + ". Error message: " + e.Message);
        }

        return hostAddress;
    }
	#endregion
	#endregion

    }
}
