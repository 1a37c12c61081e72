/*
 * Parses XML into an XmlDocument, either from a string or from the body fetched from a URL through
 * WebPage. Both paths set XmlResolver to null, so external resources referenced by the document
 * are not fetched while loading. Both log parse or network failures and rethrow them wrapped in
 * RuntimeException.
 */
using System.IO;
using System.Net;
using System.Xml;

using Common.App;
using Common.Util;
using Common.Web;

namespace Common.XML
{
    public class XmlHandler
    {
        /// <summary>
        /// The private constructor leaves only the static methods usable.
        /// </summary>
        private XmlHandler()
        {
        }

        public static XmlDocument ReadText( string xml )
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            try
            {
                doc.LoadXml( xml );
            }
            catch( XmlException xex )
            {
                // The log entry includes the whole input text.
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"Cannot XmlHandler.readText( '{xml}' ): {xex.Message}" );
                throw new RuntimeException( xex );
            }
            catch( WebException wex )
            {
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"Cannot XmlHandler.readText( '{xml}' ): {wex.Message}" );
                throw new RuntimeException( wex );
            }
            return doc;
        }

        public static XmlDocument ReadUrl( string url )
        {
            string sOutText = null;
            WebPage page = new WebPage( url );

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            try
            {
                // GetResponseStream leaves the response open; the finally block closes it after
                // parsing or failure.
                StreamReader sr = page.GetResponseStream();

                sOutText = sr.ReadToEnd();

                doc.LoadXml( sOutText );
            }
            catch( XmlException xex )
            {
                // If reading failed before completing, sOutText is still null and the message
                // shows empty quotes.
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"Cannot XmlHandler.readUrl( '{sOutText}' ): {xex.Message}" );
                throw new RuntimeException( xex );
            }
            catch( WebException wex )
            {
                ErrorManager.LogError( ErrorManager.Level.SERIOUS_ERROR, $"Cannot XmlHandler.readUrl( '{sOutText}' ): {wex.Message}" );
                throw new RuntimeException( wex );
            }
            finally
            {
                page.CloseResponse();
            }
            return doc;
        }
    }
}
