/*
 * Application-wide state for the WPF application object, which also implements
 * INotifyPropertyChanged for change notification. It holds the current broadcast encoder choices
 * (devices, channels, bitrates, frame rate, sample rate, resolution), earnings and tip counts
 * stored as text, start times for break, party and limbo states, sound and audio toggles, and
 * separate disconnect histories for video and chat. Nested structs describe web-supplied
 * configuration, group show durations, encoder quality tiers, device users and clip types. The
 * private delegate types fix the signatures of callbacks that take a show offer form, a JSON
 * string, customer video parameters or nothing. A speed-test wait handle and a list of sequence
 * numbers, each paired with its own wait handle, complete the shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Media;
using System.ComponentModel;
using System.Threading;

using System.Security;

using System.Web.Script.Serialization;
using Newtonsoft.Json;



using static Performer_Application_v5.x.Broadcaster;
using System.Linq;

namespace Performer_Application_v5.x
{
    public partial class App : System.Windows.Application, INotifyPropertyChanged
    {
        // This is stored here so it can be accessed by the user to make viewing files easier.
        protected string fmleLocation = "";
        protected string userAppDir = "";

        /// <summary>
        /// Untyped ArrayList, so every element comes back as object and must be cast when read.
        /// </summary>
        private ArrayList proposals = new ArrayList();

        private delegate void AddProposalDelegate(ShowOfferForm offerForm);
        private delegate void ExitChatDelegate();

        protected string version = "";

        // Chat info variables
        private Brush chatFontColor = Brushes.Black;

        private delegate void ColorDelegate(SolidColorBrush color);

        /// <summary>
        /// DateTime.MinValue means no update has been recorded yet, so any interval measured from
        /// it is very large.
        /// </summary>
        private DateTime chatManagersUpdated = DateTime.MinValue;

        private string logHeader = "";
        private string errHeader = "";

        /// <summary>
        /// These three start times use local DateTime.Now, while the disconnect warning stamps
        /// below use UtcNow, so each must only be subtracted from a value of the same kind.
        /// </summary>
        private DateTime timeStartedBreak = DateTime.Now;
        private DateTime timeStartedParty = DateTime.Now;
        private DateTime timeStartedLimbo = DateTime.Now;
        /// <summary>
        /// Room state is kept as a short string code rather than an enum, starting at "O".
        /// </summary>
        private string currentRoomState = "O";

        /// <summary>
        /// KiirooUser is a struct, so an element cast out of this ArrayList is an unboxed copy, and
        /// changing its fields does not change the stored item.
        /// </summary>
        private ArrayList kiirooUsers = new ArrayList();
        private string kiirooInstructions = "";

        // Broadcast settings
        // Video device
        private string videoDeviceName = "";

        // Audio device
        private string audioDeviceName = "";

        // Number of channels
        private int channels = 1;

        // aspect ratio
        private string aspectRatio = "widescreen";

        // Audio bitrate
        private int audioBitrate = 48000;

        // Video bitrate
        private int videoBitrate = 800;

        // Frame rate
        private int frameRate = 20;

        // sample rate
        private int sampleRate = 44100;

        // Output resolution
        public RESOLUTION outputResolution = RESOLUTION.RES_1280X720;
        /// <summary>
        /// Starts empty and holds all resolutions as one string rather than a collection.
        /// </summary>
        private string allResolutions = "";

        private delegate void ApplyMonitorVideoSettingsDelegate(BasicAVSettings settings);
        private delegate void AllowVideoExternalDelegate();
        private delegate void BlockVIPWhisperDelegate();
        private delegate void BlockPaidWhisperDelegate();
        private delegate void BlockFCWhisperDelegate();
        private delegate void BlockBasicChatDelegate();
        private delegate void BlockGuestChatDelegate();

        private delegate void InitializeBroadcasterDelegate();
        private delegate void HandleChangeLoginRequestDelegate(string json);
        private delegate void HandleChangeLoginResponseDelegate(string json);

        private delegate void HandlePerformerShowStopDelegate();

        private delegate void ChooseLoginTypeDelegate();

        /// <summary>
        /// The values run 0 to 3 in order, so LOGIN_FINISHED is the highest and comparing against
        /// it tells whether the login steps are complete.
        /// </summary>
        private enum LOGIN_STATE
        {
            LOGIN_1 = 0,
            LOGIN_2 = 1,
            LOGIN_3 = 2,
            LOGIN_FINISHED = 3
        }

        /// <summary>
        /// Both warning stamps start at the current UTC time rather than MinValue, so the first
        /// interval measured from them begins at startup.
        /// </summary>
        private DateTime lastVideoDisconnectWarning = DateTime.UtcNow;
        private DateTime lastChatDisconnectWarning = DateTime.UtcNow;
        /// <summary>
        /// Items are boxed Disconnect structs, each recording when a drop happened and the server
        /// hostname involved, and video and chat drops are kept in separate lists.
        /// </summary>
        private ArrayList videoDisconnects = new ArrayList();
        private ArrayList chatDisconnects = new ArrayList();

        private delegate void ShowOfferDelegate(string json);
        private delegate void ShowOfferCounterDelegate(string json);

        private delegate void ToggleNegotiationsDelegate();
        private delegate void ToggleVerboseNegotiationsDelegate();

        /// <summary>
        /// Each field defaults to zero, false or null until assigned, so a fresh WebAppConfig
        /// grants no permissions and has no URLs or lists.
        /// </summary>
        public struct WebAppConfig
        {
            /// <summary>
            /// Low and high pairs set a range, for example fpsLow and fpsHigh, and the group pledge
            /// fields add a default that is meant to fall between groupChatMinPledge and
            /// groupChatMaxPledge.
            /// </summary>
            public int fpsLow;
            public int fpsHigh;
            public int imageQualityLow;
            public int imageQualityHigh;
            public bool permissionBan;
            public bool permissionEject;
            public bool permissionSilence;
            public bool permissionFakeShow;
            public bool permissionPartyChat;
            public bool permissionBlockChat;
            public bool permissionBlockBasicChat;
            public bool permissionBlockVideo;
            public bool permissionGroupChat;
            public bool permissionDeviceTest;
            public bool permissionReduceGroupGoal;
            public bool permissionClearChat;
            public bool permissionAllowOffers;
            public bool permissionPerformerWhisper;
            public bool permissionVideoExternal;
            public bool permissionAllowWhisper;
            public bool permissionAllowInteractive;
            public string flashUrl;
            public bool allowHD;
            public bool allowLoginTypeSwitch;
            public bool allowSorenson;
            public bool askForEmail;
            public int groupChatMinPledge;
            public int groupChatMaxPledge;
            public int groupChatDefaultPledge;
            public bool autoChooseWidescreen;
            public int pingSleepInterval;
            public int pingFailureInterval;
            public int pingTimeout;
            public bool reportSendErrors;
            public string htmlChatUrl;
            public bool htmlChatDefault;

            /// <summary>
            /// Because this is a struct, these ArrayList fields are null in a default instance and
            /// must be created before any item is added.
            /// </summary>
            public ArrayList groupPackages;
            public ArrayList videoQualityLevels;
            public ArrayList countdownOptions;

            public ArrayList negotiatedCpms;
            public ArrayList negotiatedDurations;

            public string myClipsKey;
            public ArrayList myClipRecordingTypes;

            public ArrayList fontClassAssociations;

            public int allowedInteractiveDevices;

            public bool allowRewards;
            public bool allowFeelApp;
            public bool allowReferred;
            public bool allowTipAnimations;

            public bool allowTranscode;
            public string transcodeServer;
            public bool allowTipAnimationsNew;
            public int restartBroadcastMaxUses;
            public string contestUrl;
        }

        /// <summary>
        /// One selectable group show length, with a flag marking the default choice and the minimum
        /// credits that length requires.
        /// </summary>
        public struct GroupChatDuration
        {
            public Int32 durationSeconds;
            public bool isDefault;
            public Int32 minimumCredits;
        }

        /// <summary>
        /// One encoder quality tier, whose string fields such as preset, tune, weightp, rcLookahead
        /// and aqMode, and flags such as cabac and closedGOP, carry x264-style option names.
        /// </summary>
        public struct VideoQualityLevel
        {
            public string title;
            public string profile;
            public string level;
            public double gopSize;
            public double keyIntMin;
            public float bFrameMult;
            public int bFrameAdd;
            public int scThreshold;
            public double maxRate;
            public int subme;
            public int refs;
            public bool loopFilter;
            public double rcBufferSize;
            public string meMethod;

            public string preset;
            public string tune;
            public string weightp;
            public string partitions;
            public string deblock;
            public string eventName;

            public string weightb;
            public string threads;
            public string mbTree;
            public string rcLookahead;
            public string sliceMaxSize;

            public string aqMode;
            public string aqStrength;
            public string directPred;

            /// <summary>
            /// Three frame-rate steps per tier, compared with the two-step fpsLow and fpsHigh in
            /// WebAppConfig.
            /// </summary>
            public int fpsHigh;
            public int fpsMed;
            public int fpsLow;

            public bool newCallback;
            public bool frameBased;
            public bool slicedThreads;
            public bool intraRefresh;
            public bool cabac;
            public bool closedGOP;
        }

        /// <summary>
        /// The nickname is kept separately from the username, along with an integer token.
        /// </summary>
        public struct KiirooUser
        {
            public int token;
            public string username;
            public string nickname;
        }

        /// <summary>
        /// minDuration and maxDuration bound the allowed length of a clip of this type.
        /// </summary>
        public struct MyClipVideoType
        {
            public string identifier;
            public string title;
            public string description;
            public int minDuration;
            public int maxDuration;
        }

        /// <summary>
        /// Eight players are created up front with no sound loaded, one for the plain tip sound and
        /// one for each length variant from 1 to 20 seconds.
        /// </summary>
        private System.Media.SoundPlayer tipPlayer = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer1sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer2sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer5sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer7sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer10sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer15sec = new System.Media.SoundPlayer();
        private System.Media.SoundPlayer tipPlayer20sec = new System.Media.SoundPlayer();

        /// <summary>
        /// All earnings counters are strings starting at "0", so they must be parsed before any
        /// arithmetic and written back as text.
        /// </summary>
        private string totalCredits = "0";
        private string creditsFromShows = "0";
        private string creditsFromTips = "0";
        private string creditsFromGroupShows = "0";
        private string numberOfTips = "0";
        private string numberOfShows = "0";

        private string partyNumberOfTips = "0";
        private string partyTotalCredits = "0";

        /// <summary>
        /// Counterparts of numberOfTips and totalCredits captured for the party, also stored as
        /// text.
        /// </summary>
        private string numberOfTipsAtPartyStart = "0";
        private string numberOfCreditsAtPartyStart = "0";

        private string maxCustomers = "0";
        /// <summary>
        /// Holds the complete label text, prefix included, rather than just the number.
        /// </summary>
        private string labelCustomerCount = "# Users: 0";

        private string groupCreditsReceivedText = "0";
        private string groupCreditGoalText = "0";

        private delegate void LoginDelegate();
        private delegate void GroupDelegate();

        /// <summary>
        /// Both switch delegates return bool; the group form carries the full group show setup,
        /// from credit goal and countdown to minimum pledge and a pretend amount.
        /// </summary>
        private delegate bool SwitchLoginTypeDelegate(int typeId, int groupId, string typeText);
        private delegate bool SwitchLoginTypeGroupDelegate(int creditGoal, int countdownSeconds, int durationSeconds, string description, int minimumPledge, int pretendAmount);

        /// <summary>
        /// Ties a PreviewForm to the video size and URL it shows.
        /// </summary>
        private struct Cam2camData
        {
            public PreviewForm videoForm;
            public int videoWidth;
            public int videoHeight;
            public string url;
        }

        /// <summary>
        /// Both are public and start empty, so the current topic and a pending one can be held at
        /// the same time.
        /// </summary>
        public string topic = "";
        public string pendingTopic = "";

        private delegate void ClearGroupListDelegate();

        private delegate void TipDelegate(string json);

        private delegate void UpdateOfferTextDelegate();

        private delegate void PartyDelegate();

        // Broadcast settings
        private int defaultCreditGoal = 200;
        /// <summary>
        /// With a 200 credit goal and a 50 minimum pledge, these defaults line up with the
        /// creditGoal, countdownSeconds, durationSeconds, description and minimumPledge parameters
        /// of SwitchLoginTypeGroupDelegate, which makes 300 the countdown and 300 the duration in
        /// seconds.
        /// </summary>
        private int defaultCountdown = 300;
        private int defaultDuration = 300;
        private int defaultMinimumPledge = 50;
        private string defaultDescription = "";

        /// <summary>
        /// Starts at 30, as an int.
        /// </summary>
        private int afterShowTimer = 30;

        /// <summary>
        /// Every sound category is on by default and each has its own flag, so one can be muted
        /// without affecting the others.
        /// </summary>
        private bool playShowSound = true;
        private bool playGroupSound = true;
        private bool playTipSound = true;
        private bool playPledgeSound = true;
        private bool playBoostSound = true;
        private bool playFreeVoteSound = true;

        private int audioLevel = 100;
        /// <summary>
        /// A double from 0 to 1 rather than an int like audioLevel, starting fully opaque at 1.
        /// </summary>
        private double volumeOpacity = 1;

        private bool autoUnmuteAudio = true;

        private bool volumeSliderEnabled = true;

        private bool autoConfig = true;

        // FMLE toggle (ffmpeg vs FMLE)
        //     bool set based on value from the web
        private bool useFFMPEG = true;

        // web version toggle
        // bool indicating if the web version has been approved yet
        private bool webVersionApproved = true;

        // Load LocalResources.resx and set the app name and version
        private string ProductName = "";
        private string CompanyName = "";

        /// <summary>
        /// The threshold is a double, while attack and hold are whole numbers.
        /// </summary>
        private double noiseGateThreshold = 6803;
        private int noiseGateAttack = 20;
        private int noiseGateHold = 500;

        // For FMLE slow connection fix.
        private delegate bool ShowFMLEDelegate(bool checkFMLE, string url, string stream);

        // SpeedTest objects
        public EventWaitHandle WaitHandleForSpeedTest = new EventWaitHandle(false, EventResetMode.AutoReset);

        // Restart the broadcast count
        private int restartBroadcastCount = 1;


        /// <summary>
        /// Each current test host has a matching previous host, and all four start empty.
        /// </summary>
        private string testIngest = "";
        private string testEgress = "";
        private string prevIngest = "";
        private string prevEgress = "";

        // Initial FMLE XML string
        private string fmleXml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?><flashmedialiveencoder_profile><preset><name>Custom</name><description></description></preset><capture><video><device>video_device_name</device><crossbar_input>0</crossbar_input><frame_rate>30.00</frame_rate><size><width>640</width><height>480</height></size></video><audio><device>audio_device</device><crossbar_input>0</crossbar_input><sample_rate>44100</sample_rate><channels>2</channels><input_volume>75</input_volume></audio></capture><process><video><deinterlace>true</deinterlace></video></process><encode><video><format>H.264</format><datarate>650;</datarate><outputsize>640x480;</outputsize><advanced><profile>Baseline</profile><level>3.1</level><keyframe_frequency>2 Seconds</keyframe_frequency></advanced><autoadjust><enable>true</enable><maxbuffersize>1</maxbuffersize><dropframes><enable>true</enable></dropframes><degradequality><enable>false</enable><minvideobitrate></minvideobitrate><preservepfq>false</preservepfq></degradequality></autoadjust></video><audio><format>MP3</format><datarate>96</datarate></audio></encode><restartinterval><days></days><hours></hours><minutes></minutes></restartinterval><reconnectinterval><attempts></attempts><interval></interval></reconnectinterval><output><rtmp><url>rtmp://</url><backup_url></backup_url><stream>livestream</stream></rtmp></output><metadata><entry><key>author</key><value></value></entry><entry><key>copyright</key><value></value></entry><entry><key>description</key><value></value></entry><entry><key>keywords</key><value></value></entry><entry><key>rating</key><value></value></entry><entry><key>title</key><value></value></entry></metadata><preview><video><input><zoom>50%</zoom></input></video></preview><log><level>0</level></log></flashmedialiveencoder_profile>";

        /// <summary>
        /// Pairs a request sequence number with its own wait handle, so a thread waiting on one
        /// request can be signaled without waking the others.
        /// </summary>
        public class PendingRequest
        {
            public int Sequence { get; set; }
            public EventWaitHandle EventHandle { get; set; }
        }
        /// <summary>
        /// Created empty at construction, so it is never null, and each entry is found by its
        /// Sequence value.
        /// </summary>
        private List<PendingRequest> pendingRequests = new List<PendingRequest>();
    }
}
