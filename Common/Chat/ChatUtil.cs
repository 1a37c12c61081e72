/*
 * Holds process-wide flags and app identity in static fields, picks the host for each service from
 * those flags, splits delimited text, and passes error codes on to ServerErrorReporter after
 * shifting them by app tag. The getters read the flags on every call, so a change to DevMode or
 * StagingMode applies from the next call on.
 */
using System;
using System.Collections;
using Common.Util;

namespace Common.Chat
{
    public static class ChatUtil
    {
        /// <summary>
        /// Chooses the dev host in every getter unless that getter's staging case applies first.
        /// </summary>
        private static bool devMode = false;

        /// <summary>
        /// Has effect only when a caller also passes useStaging true.
        /// </summary>
        private static bool stagingMode = false;

        private static string appVersion = "";

        private static string appTag = "";

        private const string httpWebService = "http://webservices.service-hub.example";

        private const string httpWebServiceDev = "http://dev.webservices.service-hub.example";

        private const string httpWebServiceStaging = "http://webservices.service-hub.example";

        private const string httpStudio = "http://studios.live-site.example";

        private const string httpStudioDev = "http://dev.studios.live-site.example";

        private const string httpLandavik = "https://www.live-site.example";

        private const string httpLandavikDev = "http://dev.live-site.example";

        private const string httpLandavikStaging = "https://live-site.example";

        private const string httpPrineVel = "http://www.advice-site.example";

        private const string httpPrineVelDev = "http://dev.advice-site.example";

        private const string httpPrineVelStaging = "http://staging.advice-site.example";

		public enum ACCOUNT_TYPE
		{
			USER = 1
		}

		public static bool DevMode
		{
			get
			{
				return devMode;
			}
			set
			{
				devMode = value;
			}
		}

		public static bool StagingMode
		{
			get
			{
				return stagingMode;
			}
			set
			{
				stagingMode = value;
			}
		}

		public static string AppVersion
		{
			get
			{
				return appVersion;
			}
			set
			{
				appVersion = value;
			}
		}

		public static string AppTag
		{
			get
			{
				return appTag;
			}
			set
			{
				appTag = value;
			}
		}

		/// <summary>
		/// Staging is chosen only when StagingMode is on and useStaging is true; otherwise DevMode
		/// picks the dev host, else production. With both flags on and useStaging false, the dev
		/// host is returned.
		/// </summary>
		public static string GetWebServiceHttpDomain(bool useStaging)
		{
			string result = "";
			if (stagingMode && useStaging)
			{
				result = httpWebServiceStaging;
			}
			else if (devMode)
			{
				result = httpWebServiceDev;
			}
			else
			{
				result = httpWebService;
			}
			return result;
		}

		/// <summary>
		/// No staging case here: only DevMode decides.
		/// </summary>
		public static string GetStudioHttpDomain()
		{
			return devMode ? httpStudioDev : httpStudio;
		}

		/// <summary>
		/// Same precedence as GetWebServiceHttpDomain.
		/// </summary>
		public static string GetLandavikHttpDomain(bool useStaging)
		{
			string result = "";
			if (stagingMode && useStaging)
			{
				result = httpLandavikStaging;
			}
			else if (devMode)
			{
				result = httpLandavikDev;
			}
			else
			{
				result = httpLandavik;
			}
			return result;
		}

		/// <summary>
		/// Same precedence as GetWebServiceHttpDomain.
		/// </summary>
		public static string GetPrineVelHttpDomain(bool useStaging)
		{
			string result = "";
			if (stagingMode && useStaging)
			{
				result = httpPrineVelStaging;
			}
			else if (devMode)
			{
				result = httpPrineVelDev;
			}
			else
			{
				result = httpPrineVel;
			}
			return result;
		}

		/// <summary>
		/// Null content throws on the Length check. Empty content gives an empty list, not the
		/// single empty element Split would return. Otherwise every piece is kept, empty ones
		/// included, so "a,,b" split on ',' gives three items.
		/// </summary>
		public static ArrayList CreateArrayList(string content, char separator)
		{
			ArrayList list = new ArrayList();
			if (content.Length > 0)
			{
				string[] parts = content.Split(separator);
				for (int i = 0; i < parts.Length; i++)
				{
					list.Add(parts[i]);
				}
			}
			return list;
		}

        /// <summary>
        /// Codes from performer_app go out unchanged, monitor_app adds 400, and any other tag,
        /// empty included, adds 500. For example, code 10 from monitor_app is sent as 410.
        /// </summary>
        public static void ReportCommonError(int code, string arguments)
        {
            if (AppTag != "performer_app")
            {
                if (AppTag == "monitor_app")
                {
                    code += 400;
                }
                else
                {
                    code += 500;
                }
            }
            ServerErrorReporter.ReportError(code, arguments);
        }
    }
}
