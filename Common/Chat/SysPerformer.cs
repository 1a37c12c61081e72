/*
 * Models a chat performer as a SysUser whose type is fixed to PERFORMER by both constructors,
 * which also give it a default font color. Most of the class is settings held in fields and
 * exposed through properties. Two static ConvertStatus overloads map one-letter status codes to
 * USER_STATE values and USER_STATE values to display text; RoomStatusDisplay runs the current
 * UserState through the second overload. Interactive devices are tracked as bits in one integer,
 * changed and tested by the SetDevice and GetDevice methods, while legal name records build up in
 * a list that AddLegalInfo creates on first use.
 */
#region

using System;
using System.Collections;

#endregion

namespace Common.Chat
{
    /// <summary>
    /// Inherits id, fontColor and UserState from SysUser; the constructors assign the first two
    /// directly.
    /// </summary>
    public class SysPerformer : SysUser
    {
        private bool alert;
        private string audioDevice;
        private bool audioEnabled;
        private bool cam2cam;
        private string categoryName;
        private string chatServerPublicHost;
        private int chatServerXmlPort;
        private int disconnects;
        private string displayName;
        private string displayService;
        private int frameRate;
        private string headshotImageURL;
        private int imageQuality;
        /// <summary>
        /// Bitmask of devices in use, where each set bit is one device; DevicesInUse and
        /// GetDevicesInUse both return it unchanged.
        /// </summary>
        private int interactiveDevicesInUse;
        private int limboDuration;
        private int numPerformers;
        private string performerAppVersion;
        /// <summary>
        /// Starts as ten default structs whose desc and message are null; the QuickMessages setter
        /// can replace it with an array of any length, or null.
        /// </summary>
        private QuickMessage[] quickMessages = new QuickMessage[10];
        private string sampleImageURL;
        private string service;
        /// <summary>
        /// ADULT is the site type until SiteType is assigned.
        /// </summary>
        private PERFORMER_SITE_TYPE siteType = PERFORMER_SITE_TYPE.ADULT;
        private string studioCode;
        private string studioName;
        private string videoDevice;
        private int videoDataRate;
        private int videoHeight;
        private string videoServerHost;
        private int videoWidth;
        /// <summary>
        /// Stays null until the first AddLegalInfo call, so LegalInfoList can return null.
        /// </summary>
        private ArrayList legalInfoList;
        private ArrayList loginTypeList;
        private BioInfo bio;
        private ArrayList custNoteList;
        private bool chatBlocked;
        private bool videoBlocked;
        private int upTime;
        private int users;
        private string topic;

        /// <summary>
        /// No username or password is passed to the base constructor here, only the user type.
        /// </summary>
        public SysPerformer(int id) : base(USER_TYPE.PERFORMER)
        {
            this.id = id;
            // Assigned after the base constructor runs, so this value replaces any font color the
            // base sets.
            fontColor = "A1BFDF";
        }

        /// <summary>
        /// Same as the id-only constructor, but also passes the credentials to the base
        /// constructor.
        /// </summary>
        public SysPerformer(int id, string username, string password) : base(username, password, USER_TYPE.PERFORMER)
        {
            this.id = id;
            fontColor = "A1BFDF";
        }

        public int DevicesInUse
        {
            get { return interactiveDevicesInUse; }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public string HeadshotImageURL
        {
            get { return headshotImageURL; }
        }

        public string SampleImageURL
        {
            get { return sampleImageURL; }
        }

        public string PerformerAppVersion
        {
            get { return performerAppVersion; }
            set { performerAppVersion = value; }
        }

        public string Service
        {
            get { return service; }
            set { service = value; }
        }

        public string DisplayService
        {
            get { return displayService; }
            set { displayService = value; }
        }

        public string StudioName
        {
            get { return studioName; }
        }

        public string StudioCode
        {
            get { return studioCode; }
        }

        public string CategoryName
        {
            get { return categoryName; }
            set { categoryName = value; }
        }

        /// <summary>
        /// The getter returns String, so the call below binds to the USER_STATE overload; for
        /// example IN_SHOW gives "In Show", and a state missing from that switch gives "Unknown".
        /// </summary>
        public String RoomStatusDisplay
        {
            get
            {
                return ConvertStatus(UserState);
            }
        }

        public bool Cam2cam
        {
            get { return cam2cam; }
        }

        public string ChatServerPublicHost
        {
            get { return chatServerPublicHost; }
            set { chatServerPublicHost = value; }
        }

        public int ChatServerXmlPort
        {
            get { return chatServerXmlPort; }
            set { chatServerXmlPort = value; }
        }

        public string VideoServerHost
        {
            get { return videoServerHost; }
            set { videoServerHost = value; }
        }

        public bool Alert
        {
            get { return alert; }
            set { alert = value; }
        }

        public string VideoDevice
        {
            get { return videoDevice; }
        }

        public string AudioDevice
        {
            get { return audioDevice; }
        }

        public int FrameRate
        {
            get { return frameRate; }
        }

        public int ImageQuality
        {
            get { return imageQuality; }
        }

        public int UpTime
        {
            get { return upTime; }
        }

        public int Users
        {
            get { return users; }
        }

        public int VideoDataRate
        {
            get { return videoDataRate; }
        }

        public int VideoWidth
        {
            get { return videoWidth; }
        }

        public int VideoHeight
        {
            get { return videoHeight; }
        }

        public bool AudioEnabled
        {
            get { return audioEnabled; }
            set { audioEnabled = value; }
        }

        public int Disconnects
        {
            get { return disconnects; }
        }

        public int LimboDuration
        {
            get { return limboDuration; }
            set { limboDuration = value; }
        }

        public int NumPerformers
        {
            get { return numPerformers; }
            set { numPerformers = value; }
        }

        /// <summary>
        /// Entries of legalInfoList; the birthdate is kept exactly as the string AddLegalInfo
        /// received.
        /// </summary>
        public struct LegalInfo
        {
            public string legalName;
            public string birthdate;
        }

        public struct LogOnAgreement
        {
            public int modelID;
            public string stageName;
            public string legalName;
            public string agreementText;
            public string aboveButtonsText;
            public string acceptButtonText;
            public string declineButtonText;
        }

        /// <summary>
        /// Carries the same fields as LogOnAgreement, plus deviceID to name the device the
        /// agreement covers.
        /// </summary>
        public struct DeviceAgreement
        {
            public int modelID;
            public int deviceID;
            public string stageName;
            public string legalName;
            public string agreementText;
            public string aboveButtonsText;
            public string acceptButtonText;
            public string declineButtonText;
        }

        public PERFORMER_SITE_TYPE SiteType
        {
            get { return siteType; }
            set { siteType = value; }
        }

        public ArrayList LegalInfoList
        {
            get { return legalInfoList; }
        }

        /// <summary>
        /// Untyped ArrayList, so callers must cast each element when reading it.
        /// </summary>
        public ArrayList LoginTypeList
        {
            get { return loginTypeList; }
            set { loginTypeList = value; }
        }

        public QuickMessage[] QuickMessages
        {
            get { return quickMessages; }
            set { quickMessages = value; }
        }

        public BioInfo Bio
        {
            get { return bio; }
            set { bio = value; }
        }

        public ArrayList CustNoteList
        {
            get { return custNoteList; }
            set { custNoteList = value; }
        }

        public bool ChatBlocked
        {
            get { return chatBlocked; }
        }

        public bool VideoBlocked
        {
            get { return videoBlocked; }
        }

        public string Topic
        {
            get { return topic; }
        }

        #region Nested type: BioInfo

        public struct BioInfo
        {
            public string onlineSince;
            public string languages;
            public string eyes;
            public string hair;
            public string weight;
            public string height;
        }

        #endregion

        #region Nested type: PERFORMER_LOGIN_GROUP

        /// <summary>
        /// The second block adds alias names that reuse earlier values, so LPG_PARTY,
        /// GROUP_ID_PARTY_CHAT and PARTY_CHAT are all 5. Comparisons treat aliases as equal, and
        /// turning a value back into a name cannot tell them apart.
        /// </summary>
        public enum PERFORMER_LOGIN_GROUP
        {
            STANDARD = 1,
            FEATURE = 2,
            GROUP = 3,
            MULTIUSER = 4,
            PARTY_CHAT = 5,
            PREMIERE = 6,
            SEMI_PRIVATE = 7,
            MEMBERS_ONLY = 8,
            VIDEOCHAT = 9,
            COMBO = 10,
            CONSULTANT_STANDARD = 11,
            CONSULTANT_MULTI = 12,
            CONSULTANT_PREMIERE = 13,
            GROUP_CHAT = 14,
            CONSULTANT_FLATRATE = 15,
            DIRECT_CHAT = 16,
            SHOW_OFFERS = 17,
            GROUP_ID_EXTERNAL_CAM = 18,
            GROUP_ID_GIFT_SHO = 19,
            GROUP_ID_ONDEMAND_SHO = 20,
            GROUP_ID_NO_CHAT = 21,

            // The application's names for the groups above
            GROUP_ID_BASIC = STANDARD,
            GROUP_ID_STUDIO_PRIVATE_MULTI_USER = MULTIUSER,
            LPG_PARTY = PARTY_CHAT,
            GROUP_ID_PARTY_CHAT = PARTY_CHAT,
            PREMIUM_VIDEO = PREMIERE,
            GROUP_ID_SEMI_PRIVATE = SEMI_PRIVATE,
            LPG_GROUP_SHOW = GROUP_CHAT,
            GROUP_ID_GROUP_SHOW = GROUP_CHAT
        }

        #endregion

        #region Nested type: PERFORMER_SITE_TYPE

        /// <summary>
        /// FAMILY has the same value as PSYCHIC (2), so a switch cannot list them as separate cases
        /// and a stored value cannot say which name was meant.
        /// </summary>
        public enum PERFORMER_SITE_TYPE
        {
            ADULT = 1,
            PSYCHIC = 2,
            WST_TRIBBLE = 3,
            FAMILY = PSYCHIC
        }

        #endregion

        #region Nested type: QuickMessage

        public struct QuickMessage
        {
            public string desc;
            public string message;
        }

        #endregion

        /// <summary>
        /// Creates the list with capacity 1 on first use, then appends a new record without
        /// checking for duplicates. Each struct is boxed in the ArrayList, and unboxing an element
        /// gives a copy, so editing that copy does not change the stored entry.
        /// </summary>
        public void AddLegalInfo(String legalName, String birthday)
        {
            if (legalInfoList == null)
            {
                legalInfoList = new ArrayList(1);
            }

            LegalInfo li = new LegalInfo();
            li.legalName = legalName;
            li.birthdate = birthday;
            legalInfoList.Add(li);
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "P" gives IN_SHOW, but "p", "", null or any other
        /// code falls to the default and gives CLOSED.
        /// </summary>
        public static SysUser.USER_STATE ConvertStatus(String statusCode)
        {
            switch (statusCode)
            {
                case "O":
                    return USER_STATE.IN_OPEN;
                case "P":
                    return USER_STATE.IN_SHOW;
                case "A":
                    return USER_STATE.ON_BREAK;
                case "F":
                    return USER_STATE.IN_FAKE_SHOW;
                default:
                    return USER_STATE.CLOSED;
            }
        }

        /// <summary>
        /// Used with the string overload, an unknown code ends up as "Offline", because it first
        /// becomes CLOSED; for example "A" gives ON_BREAK, which gives "On Break".
        /// </summary>
        public static String ConvertStatus(SysUser.USER_STATE state)
        {
            switch (state)
            {
                case USER_STATE.IN_OPEN:
                    return "In Open";
                case USER_STATE.IN_SHOW:
                    return "In Show";
                case USER_STATE.ON_BREAK:
                    return "On Break";
                case USER_STATE.IN_FAKE_SHOW:
                    return "In Fake Show";
                case USER_STATE.CLOSED:
                    return "Offline";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// ORs the bits into the mask, so value may hold several devices at once, and bits that are
        /// already set stay as they are; for example 0b0101 | 0b0010 gives 0b0111.
        /// </summary>
        public void SetDeviceInUse(int value)
        {
            interactiveDevicesInUse |= value;
        }

        /// <summary>
        /// Clears every bit in value when at least one of them is set. For example, a mask of
        /// 0b0100 with value 0b0110 overlaps, so the mask becomes 0b0100 &amp; ~0b0110 = 0. When
        /// nothing overlaps, the clear is skipped, which leaves the same result anyway.
        /// </summary>
        public void SetDeviceNotInUse(int value)
        {
            if (GetDeviceInUse(value))
                interactiveDevicesInUse &= ~value;
        }

        public int GetDevicesInUse()
        {
            return interactiveDevicesInUse;
        }

        /// <summary>
        /// True when any bit of value is set, not only when all of them are; a value of 0 always
        /// gives false.
        /// </summary>
        public bool GetDeviceInUse(int value)
        {
            return !((interactiveDevicesInUse & value) == 0);
        }
    }
}
