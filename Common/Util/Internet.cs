/*
 * Hands a URL to the shell and logs a failure instead of throwing; also times a TCP connect, with
 * a ten-second limit.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace Common.Util
{
    public static class Internet
    {
        /// <summary>Opens the URL in the default browser.</summary>
        public static void OpenURL( string url, bool external )
        {
            try
            {
                // With UseShellExecute true, the system's handler for the URL opens it instead of
                // the URL being run as an executable.
                Process.Start( new ProcessStartInfo( url ) { UseShellExecute = true } );
            }
            catch( Exception ex )
            {
                ErrorManager.LogError( ErrorManager.ERROR, "Internet.OpenURL() couldn't open " + url + ": " + ex.Message );
            }
        }

        /// <summary>Milliseconds it takes to open a TCP connection, or -1 on failure.</summary>
        public static long TestConnect( string host, int port, out string error )
        {
            error = "";
            // Timing starts before BeginConnect, so the result includes all of that call's work,
            // such as resolving the host name.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                using( TcpClient client = new TcpClient() )
                {
                    IAsyncResult result = client.BeginConnect( host, port, null, null );
                    // Waits 10000 ms. On a timeout it returns -1 with a message, and leaving the
                    // using disposes the client, ending the pending attempt.
                    if( !result.AsyncWaitHandle.WaitOne( 10000 ) )
                    {
                        error = "Timed out connecting to " + host + ":" + port;
                        return -1;
                    }
                    client.EndConnect( result );
                }
                return watch.ElapsedMilliseconds;
            }
            catch( Exception ex )
            {
                error = ex.Message;
                return -1;
            }
        }
    }
}
