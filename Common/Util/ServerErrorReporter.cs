/*
 * Builds a report URL from an error code and the app's tag and version, then sends one request per
 * argument on a new background thread, adding each argument after '&'. The caller returns at once,
 * and send failures are only logged, at level 1.
 */
using System;
using System.Collections;
using System.Threading;

using Common.Chat;
using Common.Web;

namespace Common.Util
{
    /// <summary>
    /// Sends error codes with their already-encoded arguments to the web-service domain, on a
    /// background thread; its own failures are logged and swallowed.
    /// </summary>
    public static class ServerErrorReporter
    {
        public enum REPORTED_ERROR_CODE
        {
            NO_VIDEO_SERVER = 690
        }

        private static string baseUrl = null;

        /// <summary>Where reports go; defaults to the web-service domain.</summary>
        public static string BaseUrl
        {
            // Read on every access, so with no value set a DevMode change applies at once. Passing
            // false means the staging host is never chosen here, and setting null restores this
            // default.
            get { return baseUrl ?? ChatUtil.GetWebServiceHttpDomain( false ); }
            set { baseUrl = value; }
        }

        public static void ReportError( int code, string urlArgs )
        {
            ReportErrors( code, new ArrayList { urlArgs } );
        }

        public static void ReportErrors( int code, ArrayList args )
        {
            // Built on the caller's thread, so AppTag and AppVersion are taken as they are at call
            // time.
            string url = BaseUrl + "/chat/report_error.php?code=" + code + "&app_type=" + ChatUtil.AppTag + "&app_version=" + ChatUtil.AppVersion;
            Thread thread = new Thread( () =>
            {
                foreach( object arg in args )
                {
                    try
                    {
                        // A null or empty argument sends the base URL alone. Arguments are sent
                        // one after another, and a failure doesn't stop the rest. The list is
                        // enumerated on the new thread, so the caller must not change it after the
                        // call.
                        new WebPage( url + ( string.IsNullOrEmpty( ( string ) arg ) ? "" : "&" + arg ) ).GetContents( false );
                    }
                    catch( Exception ex )
                    {
                        ErrorManager.LogError( ErrorManager.ERROR, "ServerErrorReporter: couldn't report error " + code + ": " + ex.Message );
                    }
                }
            } );
            thread.Name = "server error reporting thread";
            // A background thread, so a pending report doesn't keep the process from exiting.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
