using System;
using System.Xml;
using Common.Util;

namespace Common.Chat
{
	#region XmlChat
	/// <summary>
	/// XmlChat - an Xml implimentation of protocols suitable for
	/// client-server communications.
	/// </summary>
	public class XmlChat
	{
		#region class members
		#region message ID's
		/// <summary>
		/// Counter used to iterate through the message Id's
		/// See GetNewReqId() for more information
		/// </summary>
		private static UInt64 messageId = 0;
		#endregion

		#region request types
		/// <summary>
		/// Commands sent to the chat manager
		/// </summary>
		public static class REQUEST_TYPES
		{
			public const int AUTHENTICATE_CHAT_CLIENT = 1;
			public const int START_CHAT_SERVER = 2;
			public const int SEND_BROADCAST_INFO = 3;
		}
		#endregion

		#region encoding
		/// <summary>
		/// Valid encoding methods
		/// </summary>
		public enum ENCODING_TYPE
		{
			NONE = 0,
			BASE64 = 1,
			MD5MIX = 2,
			SHUFFLEMIX = 3
		}
		#endregion

		#region useXmlHeader
		private static bool useXmlHeader = false;
		/// <summary>
		/// Indicates whether or not this server will include
		/// the xml encoding header such as:
		/// <?xml version="1.0" encoding="UTF-8"?>
		/// 
		/// For internal implementations where we are communicating
		/// with each other (not the client) we can turn this off and
		/// help conserve precious bandwidth.
		/// default is false (off).
		/// </summary>
		public static bool UseXmlHeader
		{
			get { return useXmlHeader; }
			set { useXmlHeader = value; }
		}
		#endregion
		#endregion

		#region class methods
		#region GetNewReqId
		/// <summary>
		/// Get a new message id to include in the next
		/// request. This message id is used to match requests
		/// with their respective responses. This is not a GUID,
		/// it is only unique within this chat library instance.
		/// </summary>
		/// <returns>new message id</returns>
		public static UInt64 GetNewReqId()
		{
			return ++messageId;
		}
		#endregion

		#region CreateReq
		/// <summary>
		/// Create an Xml document for a new request with valid
		/// request element and the xml header element 
		/// (if XmlChat.useXmlHeader is true).
		/// </summary>
		/// <returns>valid request xml document</returns>
        public static XmlDocument CreateReq(int cmd, bool useXmlHeader, out UInt64 id)
        {
			XmlDocument doc = new XmlDocument();
            id = XmlChat.GetNewReqId();
			
			// Write down the XML declaration
            if (useXmlHeader)
            {
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(xmldecl);
            }
			
			// Write the root element
			XmlElement root = doc.CreateElement("req");
            root.SetAttribute("id", id.ToString());
			root.SetAttribute("cmd", cmd.ToString());
			root.IsEmpty = false;
			doc.AppendChild(root);


			// return the xml document
			return doc;
		}

        public static XmlDocument CreateReq(int cmd)
        {
            UInt64 id;
            return CreateReq(cmd, useXmlHeader, out id);
        }
		#endregion

		#region ParseReq
		/// <summary>
		/// Parse the xml representation of a request into
		/// an xml document, and extract the core commands
		/// found within the req element.
		/// </summary>
		/// <param name="req">request string to parse into xml</param>
		/// <param name="id">message id of the req</param>
        /// <param name="cmd">command of the req</param>
		/// <returns>success of req</returns>
        public static bool ParseReq(String req, ref XmlDocument doc, out XmlNode mainNode, out UInt64 id, out Int32 cmd)
        {
            Boolean success = false;
            id = 0;
			cmd = 0;
            mainNode = null;

			// First parse all known protocol features.
            try
            {
                if (doc == null)
                {
                    doc = new XmlDocument();
                }
				doc.LoadXml(req);

				mainNode = doc.SelectSingleNode("req");
				if (mainNode != null)
				{
					id = Convert.ToUInt64(mainNode.Attributes["id"].Value);
					cmd = Convert.ToInt32(mainNode.Attributes["cmd"].Value);
					success = true;
				}
			}
			catch(Exception e)
			{
				success = false;
                string errText = "Exception when parsing server request. Trying to resolve: '" + req + "'. "
                                 + "Error message: " + e.Message;
				Common.Util.ErrorManager.LogError(ErrorManager.ECLoggingLevel.ecllError, "ERR XmlChat->ParseReq: " + errText);
			}

			return success;
        }

        public static bool ParseReq(String req, out UInt64 id, out Int32 cmd)
        {
            XmlDocument doc = null;
            XmlNode mainNode = null;
            return XmlChat.ParseReq(req, ref doc, out mainNode, out id, out cmd);
        }
		#endregion

		#region CreateResp
		/// <summary>
		/// Create the complete xml document for a valid response
		/// based on the input arguments.
		/// </summary>
		/// <param name="cmd">command this is a response to</param>
		/// <param name="id">message id of the req</param>
		/// <param name="success">success of the operation</param>
		/// <returns>valid response xml document</returns>
        public static XmlDocument CreateResp(int cmd, UInt64 id, bool success, bool useXmlHeader)
        {
            XmlDocument doc = new XmlDocument();

			// Write down the XML declaration
            if (useXmlHeader)
            {
                XmlNode xmldecl;
                xmldecl = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                doc.AppendChild(xmldecl);
            }
			
			// Write the root element
			XmlElement root = doc.CreateElement("resp");
            root.SetAttribute("id", id.ToString());
			root.SetAttribute("cmd", cmd.ToString());
			root.SetAttribute("success", success.ToString());
			root.IsEmpty = false;
			doc.AppendChild(root);


			// return the xml document
			return doc;
		}
		#endregion

		#region ParseResp
		/// <summary>
		/// Parse the xml representation of a response into
		/// an xml document, and extract the core commands
		/// found within the resp element.
		/// </summary>
		/// <param name="resp">response string to parse into xml</param>
		/// <param name="id">message id of the req</param>
        /// <param name="cmd">command this is a response to</param>
		/// <param name="serverSuccess">success of operation on server side</param>
		/// <param name="errText">error message found within response</param>
		/// <param name="errCode">error code found within response</param>
        /// <returns>whether or not the parsing was successful</returns>
        public static bool ParseResp(String resp, ref XmlDocument doc, out XmlNode mainNode,
			out UInt64 id, out Int32 cmd, out bool serverSuccess,
			out String errText, out Int32 errCode)
        {
            bool success = false;
			id = 0;
			cmd = 0;
            mainNode = null;
			serverSuccess = false;
			errText = "";
			errCode = 0;
            
			// First parse all known protocol features.
			try
			{
                if (doc == null)
                {
                    doc = new XmlDocument();
                }
				
				doc.LoadXml(resp);

				mainNode = doc.SelectSingleNode("resp");
				if( mainNode != null )
				{										
					id = Convert.ToUInt64(mainNode.Attributes["id"].Value);
					cmd = Convert.ToInt32(mainNode.Attributes["cmd"].Value);
					serverSuccess = mainNode.Attributes["success"].Value.ToLower() == "true";
					success = true;
					if( !serverSuccess )
					{
						if( mainNode.Attributes["errText"] != null )
						{
							errText = mainNode.Attributes["errText"].Value;
						}
						
						if( mainNode.Attributes["errCode"] != null )
						{
							errCode = Convert.ToInt32(mainNode.Attributes["errCode"].Value);
						}
					}
				}
			}
			catch(Exception e)
			{
				success = false;
                errText = "Exception when parsing server response. Trying to resolve: '" + resp + "'. "
                          + "Error message: " + e.Message;
                errCode = 8888;

                Common.Util.ErrorManager.LogError(ErrorManager.ECLoggingLevel.ecllError, "ERR XmlChat->ParseResponse: " + errText);
            }

			return success;
        }

        public static bool ParseResp(String resp, ref XmlDocument doc, out XmlNode mainNode,
			out string errText, out int errCode)
        {
            UInt64 id;
            Int32 cmd;
            bool serverSuccess;

            // First parse all known protocol features.
            if (ParseResp(resp, ref doc, out mainNode, out id, out cmd, out serverSuccess, out errText, out errCode) == false)
            {
                return false;
            }
            else
            {
                return serverSuccess;
            }
        }

        public static bool ParseResp(String resp,
            out UInt64 id, out Int32 cmd, out bool serverSuccess,
            out String errText, out Int32 errCode)
        {
            XmlDocument doc = null;
            XmlNode mainNode = null;
            return XmlChat.ParseResp(resp, ref doc, out mainNode, out id, out cmd, out serverSuccess, out errText, out errCode);
        }

        public static bool ParseResp(String resp, out String errText, out Int32 errCode)
        {
            XmlDocument doc = null;
            XmlNode mainNode = null;
            UInt64 id;
            Int32 cmd;
            bool serverSuccess;
            if (XmlChat.ParseResp(resp, ref doc, out mainNode, out id, out cmd, out serverSuccess, out errText, out errCode))
            {
                return serverSuccess;
            }
            return false;
        }
		#endregion

		#region ParseString
        /// <summary>
        /// Pull a string from the provided node tree
        /// </summary>
        /// <param name="node">Chat request tree knode</param>
        /// <param name="attribute">the text description of the node to find</param>
		public static string ParseString(XmlNode node, string attribute)
		{
			string retVal = "";
			string enc = node.Attributes[attribute].Value;
			
			if( node.Attributes[attribute + "Enc"] != null )
			{				
				ENCODING_TYPE encodingType = (ENCODING_TYPE)Convert.ToInt32(node.Attributes[attribute + "Enc"].Value);
				switch( encodingType )
				{
					case ENCODING_TYPE.NONE:
						retVal = enc;
						break;
					case ENCODING_TYPE.BASE64:
						retVal = Common.Util.Crypt.ByteArrayToString(Convert.FromBase64String(enc));
						break;
					case ENCODING_TYPE.MD5MIX:
						retVal = Common.Util.Crypt.MD5MixDecrypt(enc, "");
						break;
					case ENCODING_TYPE.SHUFFLEMIX:
						retVal = Common.Util.Crypt.ShuffleMixDecrypt(enc, "<shuffle-mix-key>");
						break;
					default:
						throw new Exception("An undefined encoding method of " +  encodingType + " was detected for attribute " + attribute + ".");
				}
			}
			else
			{
				retVal = enc;
			}

			return retVal;
		}
		#endregion

		#region ParseInt
		/// <summary>
		/// Convenience function for encoding and parsing of
		/// integers.
		/// </summary>
		/// <param name="node">xml node containing the attribute</param>
		/// <param name="attribute">attribute name</param>
		/// <returns>integer value of the parsed attribute</returns>
		public static int ParseInt(XmlNode node, string attribute)
		{
			return Convert.ToInt32(ParseString(node, attribute));
		}
		#endregion

		#region ParseLong
		/// <summary>
		/// Convenience function for encoding and parsing of
		/// long integers.
		/// </summary>
		/// <param name="node">xml node containing the attribute</param>
		/// <param name="attribute">attribute name</param>
		/// <returns>long integer value of the parsed attribute</returns>
		public static long ParseLong(XmlNode node, string attribute)
		{
			return Convert.ToInt64(ParseString(node, attribute));
		}
		#endregion

		#region ParseDouble
		/// <summary>
		/// Convenience function for encoding and parsing of
		/// doubles.
		/// </summary>
		/// <param name="node">xml node containing the attribute</param>
		/// <param name="attribute">attribute name</param>
		/// <returns>double value of the parsed attribute</returns>
		public static double ParseDouble(XmlNode node, string attribute)
		{
			return Convert.ToDouble(ParseString(node, attribute));
		}
		#endregion

		#region ParseBool
		/// <summary>
		/// Convenience function for encoding and parsing of
		/// booleans.
		/// </summary>
		/// <param name="node">xml node containing the attribute</param>
		/// <param name="attribute">attribute name</param>
		/// <returns>boolean value of the parsed attribute</returns>
		public static bool ParseBool(XmlNode node, string attribute)
		{
			return ParseString(node, attribute).ToLowerInvariant() == "true";
		}
		#endregion

		#region ParseChar
		/// <summary>
		/// Convenience function for encoding and parsing of
		/// chars.
		/// </summary>
		/// <param name="node">xml node containing the attribute</param>
		/// <param name="attribute">attribute name</param>
		/// <returns>single char of the parsed attribute</returns>
		public static char ParseChar(XmlNode node, string attribute)
		{
			string val = ParseString( node, attribute );
			if( val.Length > 0 )
			{
				return ParseString( node, attribute ).ToCharArray(0, 1)[0];
			}
			else
			{
				return '\0';
			}
		}
		#endregion

		#region AddEncAttribute
		/// <summary>
		/// Convenience method to add an encoded attribute
		/// to an xml element.
		/// </summary>
		/// <param name="element">element to add attribute to</param>
		/// <param name="attribute">attribute name</param>
		/// <param name="value">attribute value</param>
		/// <param name="encType">encoding type used</param>
		public static void AddEncAttribute(XmlElement element, string attribute, string value, ENCODING_TYPE encType)
		{
			string enc = "";
			switch( encType )
			{
				case ENCODING_TYPE.NONE:
					enc = value;
					break;
				case ENCODING_TYPE.BASE64:
					enc = Convert.ToBase64String(Common.Util.Crypt.StringToByteArray(value), Base64FormattingOptions.None);
					break;
				case ENCODING_TYPE.MD5MIX:
					enc = Common.Util.Crypt.MD5MixEncrypt(value, "<md5-mix-key>");
					break;
				case ENCODING_TYPE.SHUFFLEMIX:
					enc = Common.Util.Crypt.ShuffleMixEncrypt(value, "<shuffle-mix-key>");
					break;
				default:
					throw new Exception("An undefined encoding method of " +  encType + " was detected for attribute " + attribute + ".");
			}
			element.SetAttribute(attribute, enc);
			element.SetAttribute(attribute + "Enc", ((Int32)encType).ToString());
		}
		#endregion

        /// <summary>
        ///  Verify and trim a response that may contain embedded items
        /// </summary>
        public static bool VerifyXml(string orgXml, out string trimmedXml, string endTag)
        {
            bool retVal = true;
            trimmedXml = orgXml;

            if (trimmedXml.Length > endTag.Length)
            {
                // Make sure the response is Xml...
                if (trimmedXml[0] != '<')
                {
                    // Trim any non-xml from start of response...
                    int startPos = trimmedXml.IndexOf('<');
                    if (startPos > 0)
                    {
                        trimmedXml = trimmedXml.Substring(startPos);
                    }
                    else
                    {
                        retVal = false;
                    }
                }

                // Make sure the response is Xml...
                if (retVal && trimmedXml.Substring(trimmedXml.Length - endTag.Length) != endTag)
                {
                    // Trim any non-xml from end of response...
                    int endPos = trimmedXml.LastIndexOf(endTag);
                    if(endPos > 0)
                    {
                        trimmedXml = trimmedXml.Substring(0, endPos + endTag.Length);
                    }
                    else
                    {
                        retVal = false;
                    }
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }
		#endregion
	}
	#endregion
}
