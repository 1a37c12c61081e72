/*
 * Fetches a master XML list of web-service addresses, stores each address as a static query prefix
 * ending in "?", and offers static methods that call those services. Each request method builds a
 * URL from a prefix, downloads and parses the XML reply, and maps it into structs, lists or out
 * parameters. Initialize picks the master list address from the dev, staging or production mode,
 * or uses TestMasterUrl when that is set. It must succeed before the other requests, because every
 * one of them starts from a prefix it fills in. Requests go through GetXmlDoc, and the request
 * methods catch exceptions, log them through ErrorManager and report failure as a false return.
 */
using System;
using System.Net;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Web; 
using System.Linq;

using Common.Util;
using Common.Forms;
using Common.Net;
using Common.XML;
using Common.Web;

namespace Common.Chat 
{
    public static class WebServices
    {
        /// <summary>
        /// Deployment tiers. GetWebServiceDomain maps the ChatUtil mode flags to one of these, and
        /// Initialize maps each tier to a master list address.
        /// </summary>
        private enum WebServiceLocationID : int
        {
            DEV = 0,
            STAGING,
            PRODUCTION
        }

        //////////////////////////////////////////////////////////////////////
        // Static
        //////////////////////////////////////////////////////////////////////
        private static string applicationConfiguration = null;

        ////
        // First Step to enabling a url is to add it below ONLY 
        // FINAL destination DO NOT add domain or anything
        ////
        // Common
        private static string VersionControl           = null;
        /// <summary>
        /// These prefixes, like VersionControl above, start as null and are set only by
        /// GetMasterWebServiceUrls, always with a trailing "?" so that callers can append query
        /// text directly. Before Initialize has succeeded, a null prefix concatenates as an empty
        /// string, so a built URL holds only the query text.
        /// </summary>
        private static string License                  = null;
        private static string TermsVerify              = null;
        /// <summary>
        /// Read-only view of the configuration prefix. It stays null until a master list containing
        /// application_configurations has been read, and then holds that address plus "?".
        /// </summary>
        public static string ApplicationConfiguration
        {
          get { return applicationConfiguration; }
        }

        // Cluster Info
        private static string LocationScoring          = null;
        private static string ServerScoring            = null;
        private static string ApplicationAlerts        = null;
        
        // Performer
        private static string LoginTypes               = null;
        private static string LivePerformers           = null;
        
        // Private Chat Only
        private static string QuickMessages             = null;
        private static string Messages                  = null;
        
        // Both PC and BG
        private static string Users                     = null;
        private static string Performers                = null;
        
        // Background Only
        private static string BroadcasterRules          = null;

        // Adaptive Bitrate
        private static string ServerAssignment          = null;

        // Master list URL used instead of the fixed one when set
        private static string testMasterUrl             = "";
        /// <summary>
        /// When non-empty, Initialize fetches the master list from this address instead of the tier
        /// default. It must be set before Initialize is called to have any effect.
        /// </summary>
        public static string TestMasterUrl
        {
          get { return testMasterUrl; }
          set { testMasterUrl = value; }
        }

        /// <summary>
        /// Returns whatever GetMasterWebServiceUrls reports. False means the master list could not
        /// be fetched, had no webservices root, had an empty root, or threw while being read.
        /// Calling it again re-reads the list and overwrites only the prefixes present in the new
        /// reply.
        /// </summary>
        public static bool Initialize()
        {
          bool success = false;

          //////////////////////////////////////////////////////////////////
          // First set all defaults
          //////////////////////////////////////////////////////////////////

          String url = "https://ws.chatservice.example/chat/pa.php";
          // GetWebServiceDomain only ever returns one of the three tiers, so one of the cases
          // below always applies and the default branch keeps the production address set above.
          WebServiceLocationID server = GetWebServiceDomain();

          switch (server)
          {
          case WebServiceLocationID.DEV:
            url     = "http://dev.ws.chatservice.example/chat/pa.php";
            success = true;
            break;
          case WebServiceLocationID.STAGING:
            url     = "http://staging.ws.chatservice.example/chat/pa.php";
            success = true;
            break;
          case WebServiceLocationID.PRODUCTION:
            url     = "https://ws.chatservice.example/chat/pa.php";
            success = true;
            break;
          default:
            break;
          }

          //////////////////////////////////////////////////////////////////
          // Seconds lets see if there any updates changes to the defaults
          //////////////////////////////////////////////////////////////////
          success = WebServices.GetMasterWebServiceUrls(string.IsNullOrEmpty(testMasterUrl) ? url : testMasterUrl);
          return success;
        }

        /// <summary>
        /// Staging mode takes priority over dev mode. With both ChatUtil.StagingMode and
        /// ChatUtil.DevMode true the result is STAGING, and with neither it is PRODUCTION.
        /// </summary>
        private static WebServiceLocationID GetWebServiceDomain()
        {
          WebServiceLocationID location = ((ChatUtil.StagingMode) ? WebServiceLocationID.STAGING :
            (ChatUtil.DevMode ? WebServiceLocationID.DEV : WebServiceLocationID.PRODUCTION));

          return location;
        }

        /// <summary>
        /// Copies the text of each known child of the webservices root into its matching static
        /// prefix and appends "?". For example, a license element holding address A makes License
        /// equal A followed by "?". Elements missing from the reply leave their prefix at its
        /// previous value, which is null on the first call.
        /// </summary>
        private static bool GetMasterWebServiceUrls(string url)
        {
          bool success  = false;
          
          try 
          {
            // GetXmlDoc retries before giving up, and a final failure lands in the catch blocks
            // below with a false result. A reply without a webservices root returns false without
            // writing any log entry.
            XmlNode WebServicesNode = WebServices.GetXmlDoc(url).SelectSingleNode("webservices");
            if (WebServicesNode != null)
            {
              XmlNode node;

              if ((node = WebServicesNode.SelectSingleNode("application_configurations")) != null)
              {
                // An empty element has no FirstChild, so reading its Value throws. The generic
                // catch then returns false, while prefixes assigned earlier in this sequence keep
                // their new values.
                applicationConfiguration = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("version_control")) != null)
              {
                VersionControl = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("license")) != null)
              {
                License = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("terms_verify")) != null)
              {
                TermsVerify = node.FirstChild.Value + "?";
              }
              
              if ((node = WebServicesNode.SelectSingleNode("location_scoring")) != null)
              {
                LocationScoring = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("server_scoring")) != null)
              {
                ServerScoring = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("application_alerts")) != null)
              {
                ApplicationAlerts = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("login_types")) != null)
              {
                LoginTypes = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("live_performers")) != null)
              {
                LivePerformers = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("quick_messages")) != null)
              {
                QuickMessages = node.FirstChild.Value + "?";
              }
              
              if ((node = WebServicesNode.SelectSingleNode("messages")) != null)
              {
                Messages = node.FirstChild.Value + "?";
              }
              
              if ((node = WebServicesNode.SelectSingleNode("users")) != null)
              {
                Users = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("performers")) != null)
              {
                Performers = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("broadcaster_rules")) != null)
              {
                BroadcasterRules = node.FirstChild.Value + "?";
              }

              if ((node = WebServicesNode.SelectSingleNode("server_assignment")) != null)
              {
                ServerAssignment = node.FirstChild.Value + "?";
              }

              // A root with no children at all counts as a failure. A root holding only unknown
              // children counts as a success even though no prefix changed.
              success = true;

              if (WebServicesNode.ChildNodes.Count <= 0)
              {
                success = false;
              }
            }
          }
          catch (FormatException e)
          {
            success = false;
            // A FormatException is logged under its own label but gives the same false result as
            // any other exception.
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->MasterWebService Initialize() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            success = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->MasterWebService Initialize() Exception: " + e.Message);
          }

          return success;
        }

        /// <summary>
        /// Makes a single attempt, with the caller choosing GET or POST. WebPage fetches the body
        /// as text and XmlHandler parses it. Exceptions from either call pass straight to the
        /// caller, so the POST callers SaveNote and SaveEmail get no retry.
        /// </summary>
        public static XmlDocument GetXmlDoc(string url, bool usePOST) 
        {
          WebPage wp = new WebPage(url);
          String data = wp.GetContents(usePOST);
          return XmlHandler.ReadText(data);
        }

        /// <summary>
        /// Performs a GET with retries. triesLeft starts at 1 and is raised after each failure
        /// while it is at most maxTries. Failures at 1, 2 and 3 therefore lead to another try, and
        /// the fourth failure is rethrown, giving at most four attempts with no pause between them.
        /// </summary>
        public static XmlDocument GetXmlDoc(string url)
        {
          int triesLeft = 1;
          const int maxTries = 3;
          XmlDocument result = null;

          while (true)
          {
            try
            {
              result = WebServices.GetXmlDoc(url, false);
            }
            catch (Exception)
            {
              if (triesLeft <= maxTries)
                ++triesLeft;
              else
                throw;
              // continue starts another attempt. The break below is reached only after a call that
              // did not throw.
              continue;
            }
            break;
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Cluster Info
        //////////////////////////////////////////////////////////////////////
        private static string GetAppTypeAndVersion()
        {
          // The shared start of most queries. It follows a prefix's "?" directly, so callers add
          // further parameters with a leading "&".
          return "app_type=" + ChatUtil.AppTag + "&app_version=" + ChatUtil.AppVersion;
        }

        /// <summary>
        /// Masks the key for logging by cutting the URL at its last "&amp;key=" and appending
        /// "&amp;key=***", so "p?a=1&amp;key=abc" becomes "p?a=1&amp;key=***". Anything after the
        /// key is also dropped from the logged text. A null URL, or one without "&amp;key=", is
        /// returned unchanged.
        /// </summary>
        private static string HideKey(string url)
        {
          int index = (url == null) ? -1 : url.LastIndexOf("&key=");
          return (index < 0) ? url : url.Substring(0, index) + "&key=***";
        }

        /// <summary>
        /// One scored location from the location-scoring reply, filled from the id, name and score
        /// attributes of a location element.
        /// </summary>
        public struct WebLocation
        {
          public int      id;
          public string   name;
          public int      score;
        }

        /// <summary>
        /// argument is appended as raw query text after "&amp;", so it must already be in
        /// name=value form. The method returns true whenever the reply has a locations root, even
        /// with no location children, in which case locations stays null. If a failure happens
        /// partway through the loop, locations is left partly filled and the result is false.
        /// </summary>
        public static bool GetWebLocationScore(string serverType, int performerId, string argument, out WebServices.WebLocation[] locations)
        {
          bool result = false;

          string url = WebServices.LocationScoring + 
                       WebServices.GetAppTypeAndVersion() +
                       "&server_type=" + serverType +
                       "&model_id=" + performerId +
                       "&" + argument;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebLocationScore()\n" + url);

          locations = null;

          try
          {
            XmlNode locationsNode    = WebServices.GetXmlDoc(url).SelectSingleNode("locations");
            if (locationsNode != null)
            {
              result = true;

              XmlNodeList locationsNodeList = locationsNode.SelectNodes("location");
              if (locationsNodeList.Count > 0)
              {
                int index = 0;
                // The array is sized from the node count and filled in document order, with index
                // tracking the next free slot.
                locations = new WebLocation[locationsNodeList.Count];

                foreach (XmlNode location in locationsNodeList)
                {
                  // The id, name and score attributes are all required. A missing one makes .Value
                  // throw a NullReferenceException, which the generic catch turns into false.
                  Console.WriteLine("Id: " + location.Attributes["id"].Value + " Name: " + location.Attributes["name"].Value + "Score: " + location.Attributes["score"].Value);
                  ErrorManager.LogError(ErrorManager.INFO, "Id: " + location.Attributes["id"].Value + " Name: " + location.Attributes["name"].Value + "Score: " + location.Attributes["score"].Value);

                  locations[index].id    = Conversion.StrToInt(location.Attributes["id"].Value);
                  locations[index].name  = location.Attributes["name"].Value;
                  locations[index].score = Conversion.StrToInt(location.Attributes["score"].Value);
                  ++index;
                }
              }
            }
          }
          catch (FormatException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLocationScore() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLocationScore() Exception: " + e.Message);
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Common
        //////////////////////////////////////////////////////////////////////

        public struct WebVersion 
        {
          /// <summary>
          /// Version-control data for the running app type. GetWebVersionInfo sets every field to a
          /// default first, so fields absent from the reply stay as empty strings, cutoffDate stays
          /// DateTime.MaxValue and cutoff stays false.
          /// </summary>
          public string   version;
          public string   minVersion;
          public string   latestVersion;
          public DateTime cutoffDate;
          public bool     cutoff;
          public string   url;
          public string   warningText;
        }

        /// <summary>
        /// Reads the element named after ChatUtil.AppTag under the version_control root. The out
        /// value is initialised before the try, so callers can read it on any return. On a false
        /// return it may still hold values parsed before the failure.
        /// </summary>
        public static bool GetWebVersionInfo(out WebServices.WebVersion version)
        {
          bool result = false;

          string url    = WebServices.VersionControl + WebServices.GetAppTypeAndVersion();
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebVersionInfo()\n" + url);

          version.version       = "";
          version.minVersion    = "";
          version.latestVersion = "";
          // MaxValue is the latest date DateTime can represent, so any real date compares as
          // earlier than this default.
          version.cutoffDate    = DateTime.MaxValue;
          version.cutoff        = false;
          version.url           = "";
          version.warningText   = "";

          try
          {
            XmlNode versionControlNode = WebServices.GetXmlDoc(url).SelectSingleNode("version_control");
            if (versionControlNode != null)
            {
              XmlNode appNode = versionControlNode.SelectSingleNode(ChatUtil.AppTag);
              if (appNode != null)
              {
                // The version element and its value, cutoff_date and cutoff attributes are
                // required, and a missing one throws a NullReferenceException that is caught below
                // as a failure. DateTime.Parse reads the date in the current culture and throws a
                // FormatException on text it cannot parse.
                XmlNode node = appNode.SelectSingleNode("version");
                version.version     = node.Attributes["value"].Value;
                version.cutoffDate  = DateTime.Parse(node.Attributes["cutoff_date"].Value);
                // Only the exact text "1" sets cutoff. "0", "true" or any other value leaves it
                // false.
                version.cutoff      = node.Attributes["cutoff"].Value == "1";

                // Look for a minimum version.  If this user has something lower than this minimum
                // version we will give them a warning.
                if (node.Attributes["min_value"] != null)
                {
                  version.minVersion = node.Attributes["min_value"].Value;
                }

                // Look for the latest version that testing is done with.  If this user has a
                // newer version we want to inform them and continue on.
                if (node.Attributes["latest_value"] != null)
                {
                  version.latestVersion = node.Attributes["latest_value"].Value;
                }

                // The location and warning_text elements are also required. result becomes true
                // only after both have been read.
                node = appNode.SelectSingleNode("location");
                version.url = node.Attributes["value"].Value;

                node = appNode.SelectSingleNode("warning_text");
                // InnerText joins all the text below the element, so any markup inside
                // warning_text is flattened into plain text.
                version.warningText = node.InnerText;

                result = true;
              }
            }
          }
          catch (FormatException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebVersionInfo() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebVersionInfo() Exception: " + e.Message);
          }

          return result;
        }

        public struct WebAlert 
        {
          /// <summary>
          /// currentTime holds the reply's timestamp attribute when present, and the local time
          /// otherwise. url and version are optional and default to empty strings.
          /// </summary>
          public DateTime currentTime;
          public string   title;
          public DateTime startDate;
          public DateTime endDate;
          public string   url;
          public string   version;
          public string   details;
        }

        /// <summary>
        /// Returns true as soon as the reply has an application_alerts root, even when it has no
        /// element for ChatUtil.AppTag or no alert inside it. In those cases alerts stays null. The
        /// title, start and end attributes are required on each alert, and a missing attribute or
        /// an unparsable date makes the result false.
        /// </summary>
        public static bool GetWebAlertInfo(int performerId, string key, out WebServices.WebAlert[] alerts)
        {
          bool result = false;

          string url    = WebServices.ApplicationAlerts + 
                          WebServices.GetAppTypeAndVersion() +
                          "&model_id=" + performerId +
                          "&key=" + key;
          // HideKey masks the key in the log text only; the request itself carries the real key.
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebAlertInfo()\n" + HideKey(url));

          alerts = null;

          try
          {
            XmlNode applicationAlertsNode = WebServices.GetXmlDoc(url).SelectSingleNode("application_alerts");
            if (applicationAlertsNode != null)
            {
              result = true;

              XmlNode appNode = applicationAlertsNode.SelectSingleNode(ChatUtil.AppTag);
              if (appNode != null)
              {
                XmlNodeList alertNodeList = appNode.SelectNodes("alert");
                if (alertNodeList.Count > 0)
                {
                  int index = 0;
                  // One slot per alert element, filled in document order.
                  alerts = new WebAlert[alertNodeList.Count];

                  foreach (XmlNode node in alertNodeList)
                  {
                    alerts[index].title     = node.Attributes["title"].Value;
                    alerts[index].startDate = DateTime.Parse(node.Attributes["start"].Value);
                    alerts[index].endDate   = DateTime.Parse(node.Attributes["end"].Value);
                    alerts[index].details   = node.InnerText;

                    // These are only optional values
                    alerts[index].url       = ((node.Attributes["url"]     != null)? node.Attributes["url"].Value : "");
                    alerts[index].version   = ((node.Attributes["version"] != null)? node.Attributes["version"].Value : "");

                    // Make sure to get our time!
                    alerts[index].currentTime = ((applicationAlertsNode.Attributes["timestamp"] != null) ?
                      DateTime.Parse(applicationAlertsNode.Attributes["timestamp"].Value) : DateTime.Now);
                    // The timestamp set just above is read from the root for each alert, so every
                    // alert shares the same server time. Without that attribute, DateTime.Now is
                    // taken separately for each alert.
                    ++index;
                  }
                }
              }
            }
          }
          catch (FormatException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebAlertInfo() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebAlertInfo() Exception: " + e.Message);
          }

          return result;
        }

        /// <summary>
        /// Records the logon agreement as accepted. The TermsVerify prefix is followed directly by
        /// user_type, without the app type and version parameters. The reply needs a success root,
        /// and an empty success element throws on FirstChild and is reported as false.
        /// </summary>
        public static bool SaveWebLogOnAgreement(int modelID, string key)
        {
          bool result = false;
          
          string url    = TermsVerify + "user_type=model&model_id=" + modelID + "&action=save&key=" + key;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.SaveWebLogOnAgreement()\n" + HideKey(url));
          
          try 
          {
            XmlNode membersAgreeNode = WebServices.GetXmlDoc(url).SelectSingleNode("success");
            if (membersAgreeNode != null)
            {
              // Only the exact lowercase text "true" counts as success; "True" or "1" give false.
              result = membersAgreeNode.FirstChild.Value.CompareTo("true") == 0;
            }
          }
          catch (FormatException e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() FormatException: " + e.Message);
            return false;
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        /// <summary>
        /// errorMessage starts as a generic text and errorLink as empty. Both are replaced from the
        /// reply only when it has a success element whose text is not "true". If success is
        /// missing, or the request throws, the result is false and the generic message stays.
        /// </summary>
        public static bool VerifyWebLogonAgreements(int modelID, string key, out string errorMessage, out string errorLink)
        {
          bool result = false;

          errorMessage = "Unable to determine if all necessary agreements have been agreed to.";
          errorLink    = "";

          string url    = TermsVerify + "user_type=model&model_id=" + modelID + "&action=verify&key=" + key;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.VerifyWebLogonAgreements()\n" + HideKey(url));

          try 
          {
            XmlNode verifyTermsNode = WebServices.GetXmlDoc(url).SelectSingleNode("verify_terms_response");
            if (verifyTermsNode != null)
            {
              XmlNode node = verifyTermsNode.SelectSingleNode("success");
              if (node != null)
              {
                result = (node.FirstChild.Value.CompareTo("true") == 0);
              }
              
              // The node != null test limits the message and link lookup to replies that gave an
              // explicit non-true success. message and link are each optional and keep their
              // defaults when absent.
              if (node != null && !result)
              {
                node = verifyTermsNode.SelectSingleNode("message");
                if (node != null)
                {
                  errorMessage = node.FirstChild.Value;
                }

                node = verifyTermsNode.SelectSingleNode("link");
                if (node != null)
                {
                  errorLink = node.FirstChild.Value;
                }
              }
            }
          }
          catch (FormatException e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() FormatException: " + e.Message);
            return false;
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        /// <summary>
        /// Uses the same request and reply shape as SaveWebLogOnAgreement, with action
        /// save_interactive_agreement and the device id added to the query.
        /// </summary>
        public static bool SaveWebInteractiveDeviceAgreement(int modelID, int deviceID, string key)
        {
          bool result = false;
          
          string url    = TermsVerify + "user_type=model&model_id=" + modelID + "&action=save_interactive_agreement&device_id=" + deviceID + "&key=" + key;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.SaveWebInteractiveDeviceAgreement()\n" + HideKey(url));
          
          try 
          {
            XmlNode membersAgreeNode = WebServices.GetXmlDoc(url).SelectSingleNode("success");
            if (membersAgreeNode != null)
            {
              result = membersAgreeNode.FirstChild.Value.CompareTo("true") == 0;
            }
          }
          catch (FormatException e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->SaveWebInteractiveDeviceAgreement() FormatException: " + e.Message);
            return false;
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->SaveWebInteractiveDeviceAgreement() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        /// <summary>
        /// Builds one SysPerformer.DeviceAgreement per item element under the agreements root. The
        /// real_name, stage_name and model_id attributes are required, and model_id goes through
        /// Convert.ToInt32, which throws on non-numeric text. The result is true only when at least
        /// one item was read, so an empty agreements root gives false with an empty list.
        /// </summary>
        public static bool GetWebInteractiveDeviceAgreement(int modelID, int deviceID, string key, out ArrayList agreements)
        {
          agreements = new ArrayList();
          bool result = false;
          
          string url    = TermsVerify + "user_type=model" + "&model_id=" + modelID + "&action=get_interactive_agreement&device_id=" + deviceID + "&key=" + key;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebInteractiveDeviceAgreement()\n" + HideKey(url));
          
          try
          {
            XmlNode agreementsNode = WebServices.GetXmlDoc(url).SelectSingleNode("agreements");
            if (agreementsNode != null)
            {
              XmlNodeList itemNodeList = agreementsNode.SelectNodes("item");
              foreach (XmlNode node in itemNodeList)
              {
                SysPerformer.DeviceAgreement deviceAgreement;
                // Attributes are read through their FirstChild text node. An empty attribute value
                // has no text child, so it throws and fails the whole call.
                deviceAgreement.legalName          = node.Attributes["real_name"].FirstChild.Value;
                deviceAgreement.stageName          = node.Attributes["stage_name"].FirstChild.Value;
                deviceAgreement.modelID            = Convert.ToInt32(node.Attributes["model_id"].FirstChild.Value);
                // The device id comes from the argument, not from the reply.
                deviceAgreement.deviceID           = deviceID;
                // The text fields default to empty strings and are replaced only by the optional
                // child elements found below.
                deviceAgreement.agreementText      = "";
                deviceAgreement.aboveButtonsText   = "";
                deviceAgreement.acceptButtonText   = "";
                deviceAgreement.declineButtonText  = "";
                
                XmlNode attributeNode = null;
                if ((attributeNode = node.SelectSingleNode("legal_text")) != null)
                {
                  deviceAgreement.agreementText     = attributeNode.FirstChild.Value; 
                }

                if ((attributeNode = node.SelectSingleNode("above_buttons_text")) != null)
                {
                  deviceAgreement.aboveButtonsText  = attributeNode.FirstChild.Value; 
                }

                if ((attributeNode = node.SelectSingleNode("accept_button_text")) != null)
                {
                  deviceAgreement.acceptButtonText  = attributeNode.FirstChild.Value; 
                }
                
                if ((attributeNode = node.SelectSingleNode("decline_button_text")) != null)
                {
                  deviceAgreement.declineButtonText  = attributeNode.FirstChild.Value; 
                }

                if ((attributeNode = node.SelectSingleNode("legal_text")) != null)
                {
                  deviceAgreement.agreementText  = attributeNode.FirstChild.Value; 
                }

                // Adding the struct to the ArrayList boxes a copy of it. Items already added stay
                // in the list if a later item throws, even though the result is then false.
                agreements.Add(deviceAgreement);
                result = true;
              }
            }
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebInteractiveDeviceAgreement() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        /// <summary>
        /// Logon counterpart of GetWebInteractiveDeviceAgreement, with the same item parsing and
        /// result rule, using action get_logon_agreement and no device id.
        /// </summary>
        public static bool GetWebLogOnAgreementXML(int modelID, string key, out ArrayList agreements)
        {
          agreements = new ArrayList();
          bool result = false;
          
          string url    = TermsVerify + "user_type=model" + "&model_id=" + modelID + "&action=get_logon_agreement&key=" + key;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebLogOnAgreementXML()\n" + HideKey(url));
          
          try
          {
            XmlNode agreementsNode = WebServices.GetXmlDoc(url).SelectSingleNode("agreements");
            if (agreementsNode != null)
            {
              XmlNodeList itemNodeList = agreementsNode.SelectNodes("item");
              foreach (XmlNode node in itemNodeList)
              {
                SysPerformer.LogOnAgreement logOnAgreement;
                logOnAgreement.legalName          = node.Attributes["real_name"].FirstChild.Value;
                logOnAgreement.stageName          = node.Attributes["stage_name"].FirstChild.Value;
                logOnAgreement.modelID            = Convert.ToInt32(node.Attributes["model_id"].FirstChild.Value);
                logOnAgreement.agreementText      = "";
                logOnAgreement.aboveButtonsText   = "";
                logOnAgreement.acceptButtonText   = "";
                logOnAgreement.declineButtonText  = "";
                
                XmlNode attributeNode = null;
                if ((attributeNode = node.SelectSingleNode("legal_text")) != null)
                {
                  logOnAgreement.agreementText     = attributeNode.FirstChild.Value;
                }

                if ((attributeNode = node.SelectSingleNode("above_buttons_text")) != null)
                {
                  logOnAgreement.aboveButtonsText  = attributeNode.FirstChild.Value;
                }

                if ((attributeNode = node.SelectSingleNode("accept_button_text")) != null)
                {
                  logOnAgreement.acceptButtonText  = attributeNode.FirstChild.Value;
                }
                
                if ((attributeNode = node.SelectSingleNode("decline_button_text")) != null)
                {
                  logOnAgreement.declineButtonText  = attributeNode.FirstChild.Value;
                }

                agreements.Add(logOnAgreement);
                result = true;
              }
            }
          }
          catch (FormatException e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() FormatException: " + e.Message);
            return false;
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Background
        //////////////////////////////////////////////////////////////////////
        public static bool GetWebBroadcastRules(int modelID, out ArrayList rulesList)
        {
          // Collects the text of each rule element under the broadcasting_rules root, in document
          // order. The prefix is followed directly by model_id, with no app type, version or key.
          // A root with no rules still returns true with an empty list.
          rulesList = new ArrayList();
          bool result = false;
          
          string url    = WebServices.BroadcasterRules + "model_id=" + modelID;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebBroadcastRules()\n" + url);
          
          try
          {
            XmlNode broadcastRulesNode = WebServices.GetXmlDoc(url).SelectSingleNode("broadcasting_rules");
            if (broadcastRulesNode != null)
            {
              XmlNodeList ruleNodeList = broadcastRulesNode.SelectNodes("rule");
              foreach (XmlNode node in ruleNodeList)
              {
                // An empty rule element has no first child, so it throws here and the call returns
                // false.
                rulesList.Add(node.FirstChild.Value);
              }
              result = true;
            }
          }
          catch (FormatException e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() FormatException: " + e.Message);
            return false;
          }
          catch (Exception e)
          {
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLogOnAgreementXML() Exception: " + e.Message);
            return false;
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Software Licensing
        //////////////////////////////////////////////////////////////////////
                
        public static bool GetWebSoftwareLicense(string arguments, out string text)
        {
          // Fetches the license text for ChatUtil.AppTag, with arguments appended raw after "&".
          // text stays empty unless that app element is found; then it holds the element's
          // InnerText and the result is true.
          bool result = false;
          
          string url    = WebServices.License + WebServices.GetAppTypeAndVersion() + "&" + arguments;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebSoftwareLicense()\n" + url);

          text = "";
          try 
          {
            XmlNode softwareLicenseNode = WebServices.GetXmlDoc(url).SelectSingleNode("software_license");
            if (softwareLicenseNode != null)
            {
              XmlNode node = softwareLicenseNode.SelectSingleNode(ChatUtil.AppTag);
              if (node != null)
              {
                text   = node.InnerText;
                result = true;
              }
            }
          }
          catch (FormatException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebSoftwareLicense() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebSoftwareLicense() Exception: " + e.Message);
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Web Servers
        //////////////////////////////////////////////////////////////////////

        public struct ManagerData
        {
          /// <summary>
          /// One server from the server-scoring reply, built by GetManagers. publicIP is the
          /// resolved address of publicName, and servers whose name does not resolve are never
          /// added to a cluster.
          /// </summary>
          public int           id;
          public string        privateName;
          public string        publicName;
          public int           managerStatus;
          public int           xmlPort;
          public int           dataPort;
          public int           browserPort;
          public int           status;
          public int           score;

          public IPAddress     publicIP;
        }
        
        /// <summary>
        /// Requests scored servers of serverType and groups them into one ServerCluster per cluster
        /// element, keeping only clusters with at least one usable server. dontUse names a
        /// public_name to skip, and with its default empty value, servers with an empty public_name
        /// are skipped. Returns true once any cluster element is seen, even if every server was
        /// filtered out and managers is empty. Any false result is also reported through
        /// ChatUtil.ReportCommonError.
        /// </summary>
        public static bool GetManagers(string serverType, int performerId, out List<ServerCluster> managers, string dontUse="")
        {
          bool       result       = false;
          string     resultErrMsg = "";
          
          string url            = WebServices.ServerScoring + 
                                  WebServices.GetAppTypeAndVersion() +
                                  "&output=xml&schema=false" +
                                  "&server_type=" + serverType +
                                  "&model_id=" + performerId;

          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetManagers()\n" + url);
          
          managers = new List<ServerCluster>();
          
          try
          {
            XmlNode serversNode    = WebServices.GetXmlDoc(url).SelectSingleNode("servers");
            // A reply without a servers root leaves serversNode null, so this line throws a
            // NullReferenceException and the call fails and is reported.
            XmlNodeList clusterNodeList = serversNode.SelectNodes("cluster");
            
            foreach (XmlNode node in clusterNodeList)
            {
              result = true;
              
              int locationId = Convert.ToInt32(node.Attributes["location_id"].Value);
              string locationName = node.Attributes["location_name"].Value;
              ServerCluster cluster = new ServerCluster(locationId, locationName);
              
              XmlNodeList serverNodeList = node.SelectNodes("server");
              foreach (XmlNode n in serverNodeList)
              {
                // public_name is required on every server, including ones about to be skipped,
                // because a missing attribute throws here.
                if (n.Attributes["public_name"].Value.CompareTo(dontUse) == 0)
                {
                  continue;
                }
                
                ManagerData managerData;
                
                managerData.publicName = n.Attributes["public_name"].Value;
                managerData.publicIP   = null;
                
                if (managerData.publicName.Length > 0)
                {
                  // NetAddress.GetIPAddress resolves the public name. A server whose name gives no
                  // address is dropped without a log entry, and its other attributes are never
                  // read.
                  managerData.publicIP = NetAddress.GetIPAddress(managerData.publicName);
                }
                
                if (managerData.publicIP != null)
                {
                  managerData.id            = Conversion.StrToInt(n.Attributes["id"].Value);
                  managerData.privateName   = n.Attributes["private_name"].Value;
                  managerData.managerStatus = Conversion.StrToInt(n.Attributes["manager_status"].Value);
                  // xml_port is the one optional port and becomes 0 when absent. The other
                  // attributes are required, and a missing one fails the whole call.
                  managerData.xmlPort       = (n.Attributes["xml_port"] == null) ? 0 : Conversion.StrToInt(n.Attributes["xml_port"].Value);
                  managerData.dataPort      = Conversion.StrToInt(n.Attributes["data_port"].Value);
                  managerData.browserPort   = Conversion.StrToInt(n.Attributes["browser_port"].Value);
                  managerData.status        = Conversion.StrToInt(n.Attributes["status"].Value);
                  managerData.score         = Conversion.StrToInt(n.Attributes["score"].Value);
                  
                  cluster.Add(managerData.publicName, managerData);
                }
              }
              // Empty clusters, such as one whose servers all failed to resolve, are not added.
              if (cluster.Count > 0)
              {
                managers.Add(cluster);
              }
            }
          }
          catch (NullReferenceException e)
          {
            result = false;
            resultErrMsg = e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetManagers() NullReferenceException. (Probably missing or misspelled XML-tag): " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            resultErrMsg = e.Message;
            ErrorManager.LogError(2, "WebServices->GetManagers() Exception: " + e.Message);
          }
          
          // The error code depends only on serverType: "chat" gives 631, "flash-origin" gives 632
          // and any other type gives 630. The caught exception text is URL-encoded into
          // error_text, and it is empty when the failure came from finding no cluster rather than
          // from an exception.
          if (!result)
          {
            int errCode;
            switch (serverType)
            {
              // Not archived: 630,631 and 632
              default:
                errCode = 630;
                break;
              case "chat":
                errCode = 631;
                break;
              case "flash-origin":
                errCode = 632;
                break;
            }
            ChatUtil.ReportCommonError(errCode, "model_id=" + performerId + "&error_text=" + HttpUtility.UrlEncode(resultErrMsg));
          }
          
          return result;
        }
        
        /// <summary>
        /// ArrayList counterpart of the overload above, with the same request, parsing, filtering,
        /// result rule and error reporting. The clusters go into an untyped list instead of a
        /// List&lt;ServerCluster&gt;.
        /// </summary>
        public static bool GetManagers(string serverType, int performerId, out ArrayList managers, string dontUse="")
        {
          bool       result       = false;
          string     resultErrMsg = "";
          
          string url            = WebServices.ServerScoring + 
                                  WebServices.GetAppTypeAndVersion() +
                                  "&output=xml&schema=false" +
                                  "&server_type=" + serverType +
                                  "&model_id=" + performerId;

          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetManagers()\n" + url);
          
          managers = new ArrayList();
          
          try
          {
            XmlNode serversNode    = WebServices.GetXmlDoc(url).SelectSingleNode("servers");
            XmlNodeList clusterNodeList = serversNode.SelectNodes("cluster");
            
            foreach (XmlNode node in clusterNodeList)
            {
              result = true;
              
              int locationId = Convert.ToInt32(node.Attributes["location_id"].Value);
              string locationName = node.Attributes["location_name"].Value;
              ServerCluster cluster = new ServerCluster(locationId, locationName);
              
              XmlNodeList serverNodeList = node.SelectNodes("server");
              foreach (XmlNode n in serverNodeList)
              {
                if (n.Attributes["public_name"].Value.CompareTo(dontUse) == 0)
                {
                  continue;
                }
                
                ManagerData managerData;
                
                managerData.publicName = n.Attributes["public_name"].Value;
                managerData.publicIP   = null;
                
                if (managerData.publicName.Length > 0)
                {
                  managerData.publicIP = NetAddress.GetIPAddress(managerData.publicName);
                }
                
                if (managerData.publicIP != null)
                {
                  managerData.id            = Conversion.StrToInt(n.Attributes["id"].Value);
                  managerData.privateName   = n.Attributes["private_name"].Value;
                  managerData.managerStatus = Conversion.StrToInt(n.Attributes["manager_status"].Value);
                  managerData.xmlPort       = (n.Attributes["xml_port"] == null) ? 0 : Conversion.StrToInt(n.Attributes["xml_port"].Value);
                  managerData.dataPort      = Conversion.StrToInt(n.Attributes["data_port"].Value);
                  managerData.browserPort   = Conversion.StrToInt(n.Attributes["browser_port"].Value);
                  managerData.status        = Conversion.StrToInt(n.Attributes["status"].Value);
                  managerData.score         = Conversion.StrToInt(n.Attributes["score"].Value);
                  
                  cluster.Add(managerData.publicName, managerData);
                }
              }
              if (cluster.Count > 0)
              {
                managers.Add(cluster);
              }
            }
          }
          catch (NullReferenceException e)
          {
            result = false;
            resultErrMsg = e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetManagers() NullReferenceException. (Probably missing or misspelled XML-tag): " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            resultErrMsg = e.Message;
            ErrorManager.LogError(2, "WebServices->GetManagers() Exception: " + e.Message);
          }
          
          if (!result)
          {
            int errCode;
            switch (serverType)
            {
              // Not archived: 630,631 and 632
              default:
                errCode = 630;
                break;
              case "chat":
                errCode = 631;
                break;
              case "flash-origin":
                errCode = 632;
                break;
            }
            ChatUtil.ReportCommonError(errCode, "model_id=" + performerId + "&error_text=" + HttpUtility.UrlEncode(resultErrMsg));
          }
          
          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Login Types
        //////////////////////////////////////////////////////////////////////
        public class LoginTypeInfo
        {
          /// <summary>
          /// One login type parsed from a type element. groupId is cast from the numeric group_id
          /// attribute, and C# accepts that cast even when the enum defines no member with that
          /// value.
          /// </summary>
          public SysPerformer.PERFORMER_LOGIN_GROUP groupId;
          public int id;
          public bool enabled;
          public string typeText;
          public string description;
        }
        
        /// <summary>
        /// One login group, whose types list holds LoginTypeInfo objects. Because it is a struct,
        /// adding it to an ArrayList boxes a copy, but that copy still refers to the same types
        /// list.
        /// </summary>
        public struct LoginGroupInfo
        {
          public string name;
          public string description;
          public int displayRates;
          public ArrayList types;
        }
        
        /// <summary>
        /// Requests the login types in grouped form and returns one LoginGroupInfo per group
        /// element, each with its types. Returns true once any group has been read, so a
        /// login_groups root with no groups gives false with an empty list.
        /// </summary>
        public static bool GetWebLoginTypes(int performerId, string key, out ArrayList loginGroupList)
        {
          bool result  = false;
          
          string url   = WebServices.LoginTypes + WebServices.GetAppTypeAndVersion()
                                                + "&model_id=" + performerId
                                                + "&grouped=1" // Change to group format
                                                + "&key=" + key;
          
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetWebLoginTypes()\n" + HideKey(url));
          loginGroupList = new ArrayList();
          
          try
          {
            XmlNode loginGroupsNode = WebServices.GetXmlDoc(url).SelectSingleNode("login_groups");
            if (loginGroupsNode != null)
            {
              XmlNodeList nodeList = loginGroupsNode.SelectNodes("group");
              foreach (XmlNode node in nodeList)
              {
                result = true;
                LoginGroupInfo loginGroup;
                // Group attributes are optional: name and description default to empty and
                // display_rates defaults to 0. A display_rates value that Int32.Parse cannot read
                // throws a FormatException and fails the call.
                loginGroup.name         = node.Attributes["name"] != null ? node.Attributes["name"].InnerText : "";
                loginGroup.description  = node.Attributes["description"] != null ? node.Attributes["description"].InnerText : "";
                loginGroup.displayRates = node.Attributes["display_rates"] != null ? Int32.Parse(node.Attributes["display_rates"].InnerText) : 0;
                loginGroup.types        = new ArrayList();
                
                XmlNode loginTypesNode  = node.SelectSingleNode("login_types");
                if (loginTypesNode != null)
                {
                  XmlNodeList typeNodesList = loginTypesNode.SelectNodes("type");
                  if (typeNodesList != null)
                  {
                    foreach (XmlNode n in typeNodesList)
                    {                        
                      LoginTypeInfo loginType   = new LoginTypeInfo();
                      // group_id and id are required. title and description default to empty
                      // strings, and enabled defaults to true when absent. "true" in any casing
                      // counts as enabled, and any other text counts as disabled.
                      loginType.groupId         = (SysPerformer.PERFORMER_LOGIN_GROUP)Conversion.StrToInt(n.Attributes["group_id"].Value);
                      loginType.id              = Conversion.StrToInt(n.Attributes["id"].Value);
                      loginType.typeText        = n.Attributes["title"] != null ? n.Attributes["title"].InnerText : "";
                      loginType.description     = n.Attributes["description"] != null ? n.Attributes["description"].InnerText : "";
                      loginType.enabled         = n.Attributes["enabled"] != null ? n.Attributes["enabled"].Value.ToLower() == "true" : true;
                      
                      loginGroup.types.Add(loginType);
                    }
                  }
                }
                // The group is added after all its types are read. On a failure, groups already
                // added stay in the list while the result is false.
                loginGroupList.Add(loginGroup);
              }
            }
          }
          catch (NullReferenceException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLoginTypes() NullReferenceException. (Probably missing or misspelled XML-tag): " + e.Message);
          }
          catch (FormatException e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLoginTypes() FormatException: " + e.Message);
          }
          catch (Exception e)
          {
            result = false;
            ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetWebLoginTypes() Exception: " + e.Message + " " + e.Source);
          }

          return result;
        }

        //////////////////////////////////////////////////////////////////////
        // Private-Chat Only
        //////////////////////////////////////////////////////////////////////
        public static bool SendMessage(SysPerformer performer, SysCustomer clickedUser, string subject, string message)
        {
          // Sends a message to a customer through the messages service and reports problems to the
          // user with error dialogs, since it has no error out parameter. The performer id, user
          // id and username each pass through Crypt.MD5MixEncrypt and are then URL-encoded, while
          // subject and message are only URL-encoded. The performer's WebserviceKey comes last, so
          // HideKey masks it fully in the log.
          bool result;

          String queryStr         = "model_id=" + performer.Id + "&user_id=" + clickedUser.UserId + "&screen_name_lower=" + clickedUser.Username.ToLower();
          String encodedParams    = "a=send-message&model_id=" + System.Web.HttpUtility.UrlEncode(Common.Util.Crypt.MD5MixEncrypt(performer.Id.ToString(), "MESSAGES_MIX_KEY_PLACEHOLDER")) + "&screen_name=" + System.Web.HttpUtility.UrlEncode(Common.Util.Crypt.MD5MixEncrypt(clickedUser.Username, "MESSAGES_MIX_KEY_PLACEHOLDER"))
                                  +"&user_id="  + System.Web.HttpUtility.UrlEncode(Common.Util.Crypt.MD5MixEncrypt(clickedUser.UserId.ToString(), "MESSAGES_MIX_KEY_PLACEHOLDER"))+"&subject="
                                  +System.Web.HttpUtility.UrlEncode(subject)+"&message="+System.Web.HttpUtility.UrlEncode(message);
          
          String url    = WebServices.Messages + encodedParams + "&key=" + performer.WebserviceKey;
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.SendMessage()\n" + HideKey(url));

          try
          {
            XmlNode messageNode = WebServices.GetXmlDoc(url).SelectSingleNode("messages");
            XmlNode result_node = messageNode.SelectSingleNode("success");
            XmlNode error_node  = messageNode.SelectSingleNode("error");
            
            // Success needs a success element with the exact text "true". Otherwise an error
            // element's text goes into the dialog, and with neither element a generic dialog is
            // shown.
            if (result_node != null && result_node.InnerText.CompareTo("true") == 0)
            {
              result = true;
            }
            else if (error_node != null)
            {
              StandardDialogs.ShowError("Unable to submit message: " + error_node.InnerText, "Sending Message Failed");
              result = false;
            }
            else
            {
              StandardDialogs.ShowError("Unable to submit message due to an unknown error.", "Sending Message Failed");
              result = false;
            }
          }
          catch
          {
            // The bare catch also covers a reply with no messages root, which makes the
            // SelectSingleNode calls above throw. Each such case shows the generic dialog and
            // returns false.
            StandardDialogs.ShowError("Unable to submit message due to an unknown error.", "Sending Message Failed");
            result = false;
          }
          return result;
        }

        /// <summary>
        /// Asks the server-assignment service for an ingest server and an egress server for the
        /// given bitrate. Both out strings start empty and are filled only from the ingest and
        /// egress elements that are present, and a location root alone is enough for true. A false
        /// result is reported through ChatUtil.ReportCommonError with code 637 and the URL-encoded
        /// exception text.
        /// </summary>
        public static bool GetABRServers(int performerId, int bitrate, string previousIngest, string previousEgress, out string ingestServer, out string egressServer)
        {
            bool result = false;
            string resultErrMsg = "";
            ingestServer = "";
            egressServer = "";

            string url = WebServices.ServerAssignment +
                                WebServices.GetAppTypeAndVersion() +
                                "&model_id=" + performerId +
                                "&bitrate=" + bitrate + //Bitrate supported by hardware
                                "&previous_ingest=" + previousIngest + //used for future building
                                "&previous_egress=" + previousEgress; //used for future building

            ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetABRServers()\n" + url);

            try
            {
                XmlNode locationNode = WebServices.GetXmlDoc(url).SelectSingleNode("location");
                XmlNode node;

                if (locationNode != null)
                {

                    if ((node = locationNode.SelectSingleNode("ingest")) != null)
                    {
                        // The value is taken as plain text. An empty element has no FirstChild and
                        // throws, which is caught below as a NullReferenceException.
                        ingestServer = node.FirstChild.Value;//We should get a string with ip address back from webservce
                    }

                    if ((node = locationNode.SelectSingleNode("egress")) != null)
                    {
                        egressServer = node.FirstChild.Value;
                    }

                    ErrorManager.LogError(ErrorManager.INFO, "WEBSERVICES - /external/server-assignment? \nIngest Server " + ingestServer + " Egress Server " + egressServer);
                    result = true;
                }
            }
            catch (NullReferenceException e)
            {
                result = false;
                resultErrMsg = e.Message;
                ErrorManager.LogError(ErrorManager.ERROR, "WebServices->GetAdaptiveBitrateServers() NullReferenceException. (Probably missing or misspelled XML-tag): " + e.Message);
            }
            catch (Exception e)
            {
                result = false;
                resultErrMsg = e.Message;
                ErrorManager.LogError(2, "WebServices->GetAdaptiveBitrateServers() Exception: " + e.Message);
            }

            if (!result)
            {
                ChatUtil.ReportCommonError(637, "model_id=" + performerId + "&error_text=" + HttpUtility.UrlEncode(resultErrMsg));
            }

            return result;
        }

        /// <summary>
        /// Fills qmArray in place from the saved quick messages. A null array gives false after the
        /// URL is logged and before any request is made. Each quick_message element's index
        /// attribute picks slot index-1, so index 3 writes qmArray[2]. Indexes outside 1 to 10 are
        /// logged and skipped, and slots the reply does not mention keep their previous contents.
        /// </summary>
        public static bool LoadQuickMessages(int performerId, string key, ref SysPerformer.QuickMessage[] qmArray, out string error)
        {
          bool result = false;
          error       = "";

          String url  = WebServices.QuickMessages + WebServices.GetAppTypeAndVersion() 
                                                  + "&a=get&model_id=" + performerId 
                                                  + "&key=" + key;
          
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.LoadQuickMessages()\n" + HideKey(url));

          if (qmArray == null)
          {
            return false;
          }

          try
          {
            XmlNode rootNode = WebServices.GetXmlDoc(url).SelectSingleNode("quick_messages");
            if (rootNode != null)
            {
              XmlNode successNode = rootNode.SelectSingleNode("success");
              // The success element is required. If it is absent, reading InnerText throws, and
              // the generic catch sets result to false with the exception text as error. "true" in
              // any casing counts as success.
              result = (successNode.InnerText.ToLower() == "true");
              if (result == false)
              {
                // When the server reports failure, error gets the error element's text or this
                // fallback, and no slot is changed.
                error = "No error message given.";
                XmlNode errNode = rootNode.SelectSingleNode("error");
                if (errNode != null)
                {
                  error = errNode.InnerText;
                }

                ErrorManager.LogError(2, "WebServices->SaveQuickMessage() Server returned failure: " + error);
              }
              else
              {
                XmlNodeList nodeList = rootNode.SelectNodes("quick_message");
                foreach (XmlNode node in nodeList)
                {
                  int index = Conversion.StrToInt(node.Attributes["index"].Value);
                  if (index >= 1 && index <= 10)
                  {
                    SysPerformer.QuickMessage qm = new SysPerformer.QuickMessage();
                    // The desc and message elements are required, and their text is URL-decoded
                    // before being stored.
                    qm.desc    = HttpUtility.UrlDecode(node.SelectSingleNode("desc").InnerText);
                    qm.message = HttpUtility.UrlDecode(node.SelectSingleNode("message").InnerText); 
                    // An array shorter than 10 makes this throw an IndexOutOfRangeException for
                    // higher indexes, which ends the loop and fails the call, though earlier slots
                    // stay written.
                    qmArray[index-1] = qm;
                    ErrorManager.LogMessage(ErrorManager.INFO, "WebServices->LoadQuickMessages() Loaded " + index + ", " + qm.desc + ": " + qm.message);
                  }
                  else
                  {
                    ErrorManager.LogError(2, "WebServices->LoadQuickMessages() Index is out of range (" + index + ").");
                  }
                }
              }
            }
          }
          catch (FormatException e)
          {
            result = false;
            error = "WebServices->LoadQuickMessages() FormatException: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error);
          }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->LoadQuickMessages() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }
          
          return result;
        }
        
        /// <summary>
        /// Stores one quick message at the given index. desc and message are URL-encoded into the
        /// query, while index is sent as given, without the 1 to 10 range check that
        /// LoadQuickMessages applies.
        /// </summary>
        public static bool SaveQuickMessage(int performerId, int index, string desc, string message, string key, out string error)
        {
          bool result = false;
        error       = "";
        String url  = WebServices.QuickMessages 
          + WebServices.GetAppTypeAndVersion() 
          + "&a=set&model_id=" + performerId 
          + "&index=" + index 
          + "&desc=" + HttpUtility.UrlEncode(desc) 
          + "&message=" + HttpUtility.UrlEncode(message) 
          + "&key=" + key;

        ErrorManager.LogError(ErrorManager.INFO, "WebServices.SaveQuickMessage()\n" + HideKey(url));
        try 
        {
          XmlNode rootNode = WebServices.GetXmlDoc(url).SelectSingleNode("quick_messages");
          if (rootNode != null)
          {
            XmlNode successNode = rootNode.SelectSingleNode("success");
            // A reply without a quick_messages root returns false with an empty error string. A
            // missing success element throws, and the catch fills error from the exception.
            result = (successNode.InnerText.ToLower() == "true");
            
            if (result == false)
            {
              error = "No error message given.";
              XmlNode errNode = rootNode.SelectSingleNode("error");
              if (errNode != null)
              {
                error = errNode.InnerText;
              }

              ErrorManager.LogError(2, "WebServices->SaveQuickMessage() Server returned failure: " + error);
            }
          }
        }
        catch (FormatException e)
        {
          result = false;
          error = "WebServices->SaveQuickMessage() FormatException: " + e.Message;
          ErrorManager.LogError(ErrorManager.ERROR, error);
        }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->SaveQuickMessage() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }
          
          return result;
        }
        
        /// <summary>
        /// Returns the text of each customer element under all_customers_with_notes, in document
        /// order. The model id goes inside PARAMS through Crypt.MD5MixEncrypt, and the key follows
        /// in plain text. A success reply without the all_customers_with_notes element throws and
        /// becomes false, with the exception text in error.
        /// </summary>
        public static bool GetModelNotes(int performerId, string key, out ArrayList customerList, out string error)
        {
          bool result       = false;
          error             = "";

          String url        = WebServices.Users + WebServices.GetAppTypeAndVersion() 
                              + "&a=get_model_notes" 
                              + "&PARAMS=" + Util.Crypt.MD5MixEncrypt("model_id=" + performerId, "PARAMS_MIX_KEY_PLACEHOLDER") + "&key="+key;
          
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetModelNotes()\n" + HideKey(url));
        
          customerList      = new ArrayList();
          try 
          {
            XmlDocument xmlDoc = WebServices.GetXmlDoc(url);

            XmlNode rootNode      = xmlDoc.SelectSingleNode("customer_profile");
            if (rootNode != null)
            {
              XmlNode successNode = rootNode.SelectSingleNode("success");
              // The success element must exist. "true" in any casing means success, and anything
              // else copies the error element's text, or a fallback, into error.
              result = (successNode.InnerText.ToLower() == "true");
              if (result == false)
              {
                error = "No error message given.";
                XmlNode errNode = rootNode.SelectSingleNode("error");
                if (errNode != null)
                {
                  error = errNode.InnerText;
                }

                ErrorManager.LogError(2, "WebServices->GetModelNotes() Server returned failure: " + error);
              }
              else
              {
                XmlNode notesNode = rootNode.SelectSingleNode("all_customers_with_notes");
                XmlNodeList nodeList = notesNode.SelectNodes("customer");
                foreach (XmlNode node in nodeList)
                {                
                  // The InnerText of each customer element is stored as is, so the list holds
                  // strings.
                  customerList.Add(node.InnerText);
                }
              }
            }
          }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->GetModelNotes() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }

          return result;
        }

        /// <summary>
        /// Saves a note for one customer via POST, so GetXmlDoc makes a single attempt with no
        /// retries. The URL is built inside the try, so a null custName, which throws on ToLower,
        /// is reported through error like any other failure.
        /// </summary>
        public static bool SaveNote(int performerId, int custId, string custName, string note, string key, out string error)
        {
          bool result = false;
          error       = "";

		  try {
            // The customer's screen name is lowercased before encryption, in the same way as in
            // GetUserProfile.
            String queryStr   = "model_id=" + performerId + "&user_id=" + custId + "&screen_name_lower=" + custName.ToLower();
            String url        = WebServices.Users + WebServices.GetAppTypeAndVersion() 
                                + "&a=save_note&PARAMS=" + Util.Crypt.MD5MixEncrypt(queryStr, "PARAMS_MIX_KEY_PLACEHOLDER") 
                                + "&note=" + HttpUtility.UrlEncode(note) + "&key="+key;
          
            ErrorManager.LogError(ErrorManager.INFO, "WebServices.SaveNote()\n" + HideKey(url));

            XmlNode rootNode = WebServices.GetXmlDoc(url, true).SelectSingleNode("customer_profile");
            if (rootNode != null)
            {
              XmlNode successNode = rootNode.SelectSingleNode("success");
              result = (successNode.InnerText.ToLower() == "true");
              if (result == false)
              {
                error = "No error message given.";
                XmlNode errNode = rootNode.SelectSingleNode("error");
                if (errNode != null)
                {
                  error = errNode.InnerText;
                }

                ErrorManager.LogError(2, "WebServices->SaveNote() Server returned failure: " + error);
              }
            }
          }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->SaveNote() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }
          
          return result;
        }

        /// <summary>
        /// Saves the performer's email address through the performers service via POST, with model
        /// id and email inside the encrypted PARAMS. The reply's root is performers rather than
        /// customer_profile, and its success and error elements are read as in SaveNote.
        /// </summary>
        public static bool SaveEmail(int performerId, string email, string key, out string error)
        {
          bool result       = false;
          error             = "";

          String queryStr   = "model_id=" + performerId + "&email=" + email;
          String url        = WebServices.Performers + WebServices.GetAppTypeAndVersion() 
                              + "&a=save_email&PARAMS=" + Util.Crypt.MD5MixEncrypt(queryStr, "PARAMS_MIX_KEY_PLACEHOLDER") + "&key="+key;
          
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.SaveEmail\n" + HideKey(url));
          
          try
          {
            // Uses POST again, so there is no retry, and a success text of "true" in any casing is
            // the only path to true.
            XmlNode rootNode = WebServices.GetXmlDoc(url, true).SelectSingleNode("performers");
            if (rootNode != null)
            {
              XmlNode successNode = rootNode.SelectSingleNode("success");
              result = (successNode.InnerText.ToLower() == "true");
            
              if (result == false)
              {
                error = "No error message given.";
                XmlNode errNode = rootNode.SelectSingleNode("error");
                if (errNode != null)
                {
                  error = errNode.InnerText;
                }

                ErrorManager.LogError(2, "WebServices->SaveNote() Server returned failure: " + error);
              }
            }
          }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->SaveEmail() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }
          
          return result;
        }

        /// <summary>
        /// Customer profile plus the performer's note on that customer. Every field is a string
        /// except userId, and GetUserProfile sets them all to empty or 0 before the request.
        /// </summary>
        public struct CustomerBioProfile
        {
          public int userId;
          public string screenName;
          public string name;
          public string birthdate;
          public string gender;
          public string orientation;
          public string physical;
          public string likes;
          public string location;
          public string relationship;
          public string ethnicity;
          public string languages;
          public string webcam;
          public string starSign;
          public string lookingFor;
          public string note;
          public string dateCreated;
          public string dateModified;
        }

        /// <summary>
        /// Fetches a customer's bio and the performer's note for that customer. Every element read
        /// in the success branch is required: customer_bio with all its fields, and customer_note
        /// with note, date_created and date_modified. A missing element throws, the result is
        /// false, and bio keeps the fields already read.
        /// </summary>
        public static bool GetUserProfile(int performerId, int custId, string custName, string key, out CustomerBioProfile bio, out string error)
        {
          System.Diagnostics.Stopwatch sw_test = System.Diagnostics.Stopwatch.StartNew();
          bool result = false;
          error       = "";

          bio.userId         = 0;
          bio.screenName     = "";
          bio.name           = "";
          bio.birthdate      = "";
          bio.gender         = "";
          bio.orientation    = "";
          bio.physical       = "";
          bio.likes          = "";
          bio.location       = "";
          bio.relationship   = "";
          bio.ethnicity      = "";
          bio.languages      = "";
          bio.webcam         = "";
          bio.starSign       = "";
          bio.lookingFor     = "";
          bio.note           = "";
          bio.dateCreated    = "";
          bio.dateModified   = "";
          
          // custName is lowercased outside any try, so a null name throws out of this method
          // instead of returning false.
          String queryStr    = "model_id=" + performerId + "&user_id=" + custId + "&screen_name_lower=" + custName.ToLower();
          String url         = WebServices.Users + WebServices.GetAppTypeAndVersion() 
                               + "&a=get_profile&PARAMS=" + Util.Crypt.MD5MixEncrypt(queryStr, "PARAMS_MIX_KEY_PLACEHOLDER") + "&key="+key;
          
          ErrorManager.LogError(ErrorManager.INFO, "WebServices.GetUserProfile()\n" + HideKey(url));

          try 
          {
            XmlNode customerProfileNode = WebServices.GetXmlDoc(url).SelectSingleNode("customer_profile");
            // Logs the raw profile XML at level 3. The null-conditional stops this line throwing
            // when the root is missing, in which case the result stays false with an empty error.
            ErrorManager.LogMessage(3, "WebServices->GetUserProfile() submitted URL: " + HideKey(url) + "\n" + customerProfileNode?.InnerXml);

            if (customerProfileNode != null)
            {
              result                    = (customerProfileNode.SelectSingleNode("success").InnerText.ToLower() == "true");
              if (result == false)
              {
                error = "No error message given.";
                if (customerProfileNode.SelectSingleNode("error") != null)
                {
                  error = customerProfileNode.SelectSingleNode("error").InnerText;
                }
                
                ErrorManager.LogError(2, "WebServices->GetUserProfile() Server returned failure: " + error);
              }
              else
              {
                XmlNode custBioNode     = customerProfileNode.SelectSingleNode("customer_bio");
                // Conversion.StrToInt turns the user_id text into a number, and screenName is
                // taken from the lowercased screen name element.
                bio.userId              = Common.Util.Conversion.StrToInt(custBioNode.SelectSingleNode("user_id").InnerText);
                bio.screenName          = custBioNode.SelectSingleNode("screen_name_lower").InnerText;
                bio.name                = custBioNode.SelectSingleNode("name").InnerText;
                bio.birthdate           = custBioNode.SelectSingleNode("birthdate").InnerText;
                bio.gender              = custBioNode.SelectSingleNode("gender").InnerText;
                bio.orientation         = custBioNode.SelectSingleNode("orientation").InnerText;
                bio.physical            = custBioNode.SelectSingleNode("text_physical").InnerText;
                bio.likes               = custBioNode.SelectSingleNode("text_likes").InnerText;
                bio.location            = custBioNode.SelectSingleNode("location").InnerText;
                bio.relationship        = custBioNode.SelectSingleNode("relationship").InnerText;
                bio.ethnicity           = custBioNode.SelectSingleNode("ethnicity").InnerText;
                bio.languages           = custBioNode.SelectSingleNode("languages").InnerText;
                bio.webcam              = custBioNode.SelectSingleNode("webcam").InnerText;
                bio.starSign            = custBioNode.SelectSingleNode("star_sign").InnerText;
                bio.lookingFor          = custBioNode.SelectSingleNode("looking_for").InnerText;

                // customer_note is read only on success and is required there; if the reply lacks
                // it, the call fails even though the bio was already read.
                XmlNode custNoteNode    = customerProfileNode.SelectSingleNode("customer_note");
                bio.note                = custNoteNode.SelectSingleNode("note").InnerText;
                bio.dateCreated         = custNoteNode.SelectSingleNode("date_created").InnerText;
                bio.dateModified        = custNoteNode.SelectSingleNode("date_modified").InnerText;
              }
            }
          }
          catch (Exception e)
          {
            result = false;
            error = "WebServices->GetUserProfile() Exception: " + e.Message;
            ErrorManager.LogError(ErrorManager.ERROR, error + " " + e.Source);
          }
          
          // The stopwatch stops after the catch, so the console line appears for every outcome
          // except the exception that custName.ToLower throws before the try.
          sw_test.Stop();
          Console.WriteLine("To retrieve the bio it took: {0}ms", sw_test.Elapsed.TotalMilliseconds);

          return result;
        }
        
    }
}
