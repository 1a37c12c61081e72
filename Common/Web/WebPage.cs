/*
 * Wraps one HttpWebRequest for a URL and fetches it in one of three ways: the whole body as a
 * string, the raw response, or a reader over the response stream. For POST, the URL's query string
 * is sent as a form-encoded body. Each fetch stores the latest response in a field that
 * CloseResponse releases. GetContents closes it itself, while callers of GetResponse or
 * GetResponseStream must call CloseResponse after reading. WebExceptions are logged and rethrown
 * wrapped in RuntimeException.
 */
using System.IO;
using System.Text;
using System.Net;

using Common.App;
using Common.Util;

namespace Common.Web
{
    public class WebPage
    {
        private HttpWebRequest request;
        private HttpWebResponse response;

        public WebPage( string url )
        {
            this.request = ( HttpWebRequest ) WebRequest.Create( url );
            // Timeout is in milliseconds, so the response must arrive within 10 seconds.
            request.Timeout = 10000;
        }

        public string RequestURI
        {
            get
            {
                return request.RequestUri.ToString();
            }
        }

        public string GetContents( bool usePOST )
        {
            byte[] bData;
            string content = null;

            this.request.Method = ( usePOST ) ? "POST" : "GET";

            // Query includes the leading "?", so length above 1 means real parameters. For
            // example, "?a=1&b=2" posts "a=1&b=2", while a bare "?" sends no body.
            if( usePOST && request.Address.Query.Length > 1 )
            {
                // set up for POST response
                Stream requestStream = null;

                try
                {
                    bData = Encoding.UTF8.GetBytes( this.request.Address.Query.Substring( 1 ) );
                    this.request.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength is set before GetRequestStream so it matches the bytes
                    // written.
                    this.request.ContentLength = bData.Length;

                    requestStream = this.request.GetRequestStream();
                    requestStream.Write( bData, 0, bData.Length );
                }
                catch( WebException wex )
                {
                    ErrorManager.LogError( ErrorManager.Level.DESCRIBED_ERROR, "WebException, HttpPost Request error: " + wex.Message );
                    throw new RuntimeException( wex );
                }
                finally
                {
                    // Closing the request stream ends the body before GetResponse is called.
                    if( requestStream != null )
                        requestStream.Close();
                }
            }

            // finish for both POST and GET
            try
            {
                response = ( HttpWebResponse ) this.request.GetResponse();
                StreamReader sr = new StreamReader( response.GetResponseStream() );
                content = sr.ReadToEnd();
            }
            catch( WebException wex )
            {
                ErrorManager.LogError( ErrorManager.Level.DESCRIBED_ERROR, $"WebException caught: ({wex.Status}), {wex.Message}" );
                throw new RuntimeException( wex );
            }
            finally
            {
                // Runs on success and failure alike; content was already read into a string, so it
                // is still returned.
                CloseResponse();
            }

            return content;
        }

        public HttpWebResponse GetResponse()
        {
            try
            {
                // The returned response is also stored in the field, so CloseResponse closes the
                // same object.
                response = ( HttpWebResponse ) this.request.GetResponse();
            }
            catch( WebException wex )
            {
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"WebException.getResponse caught: ({wex.Status}), {wex.Message}" );
                throw new RuntimeException( wex );
            }
            return response;
        }

        public StreamReader GetResponseStream()
        {
            StreamReader sr = null;

            try
            {
                response = ( HttpWebResponse ) this.request.GetResponse();
                sr = new StreamReader( response.GetResponseStream() );
            }
            catch( WebException wex )
            {
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"WebException caught: ({wex.Status}), {wex.Message}" );
                throw new RuntimeException( wex );
            }
            // The reader is left open over the live response, which stays in the field until
            // CloseResponse.
            return sr;
        }

        public void CloseResponse()
        {
            if( response != null )
                response.Close();
        }
    }
}
