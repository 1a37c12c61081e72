/*
 * Holds the application's shared state as one bindable object: show-state flags, device toggles,
 * capture, broadcast, audio and noise-gate settings, and chat-blocking permissions, all exposed as
 * properties the main window binds to. Changes reach the UI through PropertyChanged. Some setters
 * raise their own name, and others call UpdateMainFormProperties, which re-announces a fixed batch
 * of button and label properties. A one-second timer tick counts down the group and after-show
 * counters and re-announces the status and timer texts. The status getter therefore runs again
 * every second, repainting window backgrounds and ending the limbo period. Background painting
 * goes through CurrentBackgroundColor, which moves onto the dispatcher thread when it is called
 * from another thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Management;
using System.Timers;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;

using Common;
using Common.Chat;
using static Common.Chat.WebServices;
using DirectShowLib;

using Newtonsoft.Json.Linq;

namespace Performer_Application_v5.x
{
    public partial class App : System.Windows.Application, INotifyPropertyChanged
    {
        public const int MS_TO_SHOW_INFO = 1000;
        private const bool USE_ACTION_MESS = true;
        private const int REQUIRED_DISCONNECTS_PER_TIME_INTERVAL = 3;
        private const int DISCONNECTS_TIME_INTERVAL = 5;
        private const int DISCONNECTS_MAX_WARNING_RATE = 1; 
        public const string FORM_TITLE = "Performer Application v5";
        /// <summary>
        /// Window whose controls CurrentBackgroundColor and the tick handler use directly; neither
        /// checks it for null, so it must be assigned before either runs.
        /// </summary>
        private MainWindow mainWindow;
        
        LOGIN_STATE currentLoginState;
        protected SysPerformer performer;
        protected SysUser user;
        protected bool loggedIn;
        protected bool useMultipleLogs;

        LoginTypeInfo currentLoginTypeInfo;
        LoginTypeInfo pendingLoginTypeInfo;
        LoginTypeInfo previousLoginTypeInfo;

        SetupAudioVideoForm savf;

        public WebAppConfig config;

        ChatServer cs;
        public ArrayList custWithNotes;

        ArrayList rulesList;
        List<ChatManager> chatManagers = new List<ChatManager>();
        /// <summary>
        /// Start point for TimeOnlineText; exposed read-only through TimeLoggedIn.
        /// </summary>
        DateTime timeLoggedIn;
        /// <summary>
        /// With System.Timers imported and no other Timer in scope, these are System.Timers.Timer
        /// instances, whose Elapsed event is raised on a thread-pool thread unless a synchronizing
        /// object is set.
        /// </summary>
        Timer oneSecondTimer;
        Timer expireTimer;
        Timer feelAppTimer;
        public Timer stopScrollTimer;
        Timer fakeChatTimer;
        public Broadcaster broadcaster;
        DsDevice videoDevice;
        DsDevice audioDevice;
        int clusterId;
        int videoCaptureWidth;
        int videoCaptureHeight;
        int fmleCaptureWidth;
        int fmleCaptureHeight;
        int externalCaptureWidth;
        int externalCaptureHeight;
        int externalCaptureBitrate;
        Hashtable custVideoTable;
        long captureInterval;
        bool forceSingleThread;
        string encodingQuality;
        string feelMeUserPathToCheck;
        int defaultPretendAmount;
        /// <summary>
        /// Decremented by one on every tick with no lower bound and formatted by GroupTimerText; it
        /// must be set before a group countdown starts.
        /// </summary>
        int groupSecondsRemaining;
        bool playOldTipSound;
        int pledgeSoundIndex;
        int giftSoundIndex;
        
        int tipSoundIndex;
        bool allowingVideoExternal;
        bool blockingBasicChat;
        bool blockingGuestChat;
        bool blockingFCWhisper;
        bool blockingPaidWhisper;
        bool blockingVIPWhisper;
        bool permissionBlockGuestChat;
        bool permissionBlockBasicChat;
        bool permissionVideoExternal;
        bool autoSendQMs;
        bool qmToolBarVisible;
        bool logOff;

        /// <summary>
        /// Show-state flags. CurrentStatusText tests them in a fixed priority order, and the IsOn*
        /// properties wrap them so their setters can refresh bindings.
        /// </summary>
        bool onChat;
        bool onBreak;
        bool onShow;
        bool onFake;
        bool onGroup;
        bool onGroupShow;
        bool onParty;
        /// <summary>
        /// Set while the after-show countdown runs; CurrentStatusText clears it when afterShowTimer
        /// reaches exactly zero.
        /// </summary>
        bool doLimbo;
        bool onKiiroo;
        bool onShockSpot;
        bool onOnyx;
        bool onPearl;
        bool onOhMiBod;
        bool isOnFeelApp;
        bool kiirooUserListView;
        bool kiirooDisconnectButton;
        public bool kiirooEnableButton;
        public bool kiirooEnabledForAll;
        bool groupReachedGoal;
        bool groupShowStarted;
        bool acceptGroupChatButtonEnabled;
        bool acceptGroupChatStarting;
        bool gotDevices;
        bool isCapturing;
        bool audioMuted;
        bool useFMLE;
        bool useExternal;
        public bool audioWasMutedBeforeShow;
        public bool loginSuccessful;
        bool csError;
        bool csShuttingDown;
        bool showPartyDialog;
        bool showExtraInfo;
        bool allowRewards;
        bool showDebugInfo;
        bool feelAppActive;
        bool allowFeelApp;
        bool allowReferred;
        bool settingsSelected;
        bool allowTipAnimation;
        bool forceFakeShowToEnd;
        bool enableNoiseGate;
        bool enableNoiseGateBaselineTest;
        bool forceBroadcastSettings;
        int forceBroadcastWidth;
        int forceBroadcastHeight;
        int forceBroadcastFrameRate;
        int forceBroadcastBitRate;
        bool forceCaptureSettings;
        int forceCapturePixFmt;
        int forceCaptureWidth;
        int forceCaptureHeight;
        int forceCaptureFrameRate;
        int forceCaptureBitRate;
        public bool hasSpeedTestBeforeLogin;
        public double firstSpeedTestUploadSpeed;
        public double firstSpeedTestLatency;

        bool useTestEgress;
        bool useTestIngest;

        // Notify a change for compute property
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for one property name and does nothing when no listener is
        /// attached; bindings match the name as a plain string, so a misspelt name refreshes
        /// nothing and reports no error.
        /// </summary>
        public void NotifyChange(string propertyName)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Re-announces a fixed set of button, label and setting properties in one pass, so a
        /// change to the core show state reconciles every listed control at once. A property that
        /// depends on that state but is not in this list does not refresh with it. The status,
        /// timer and device-header texts are not here; they refresh through the one-second tick or
        /// their own setters.
        /// </summary>
        public void UpdateMainFormProperties()
        {
            NotifyChange("StartChatButtonLabelText");
            NotifyChange("AlertMonitorButtonEnabled");
            NotifyChange("StartButtonEnabled");
            NotifyChange("BreakButtonEnabled");
            NotifyChange("BreakButtonLabelText");
            NotifyChange("FakeShowButtonEnabled");
            NotifyChange("FakeShowButtonLabelText");
            NotifyChange("GroupButtonEnabled");
            NotifyChange("GroupButtonLabelText");
            NotifyChange("PartyButtonEnabled");
            NotifyChange("PartyButtonLabelText");
            NotifyChange("ShowOffersButtonEnabled");
            NotifyChange("ChatTextBoxEnabled");
            NotifyChange("ChatSendButtonEnabled");
            NotifyChange("ClearChatButtonEnabled");
            NotifyChange("LogoutButtonEnabled");
            NotifyChange("ChangeRateButtonEnabled");

            NotifyChange("SetTopicButtonEnabled");
            NotifyChange("ClearTopicButtonEnabled");

            NotifyChange("MaxCustomersText");
            NotifyChange("LabelCustomerCountText");
            NotifyChange("QMessageEnabled");
            NotifyChange("SettingsButtonEnabled");

            NotifyChange("VolumeSliderEnabled");
            NotifyChange("MuteImagePath");

            NotifyChange("VersionInfo");
            NotifyChange("PermissionVideoExternal");

            NotifyChange("InteractiveDevicesEnabled");
            NotifyChange("FeelAppVisible");
            NotifyChange("FeelAppEnabled");
            NotifyChange("RestartBroadcastButtonEnabled");
            NotifyChange("HasURLToDisplay");
        }

        /// <summary>
        /// Red only while on break and black in every other state; re-announced on every tick.
        /// </summary>
        public string CurrentStatusColor
        {
            get
            {
                if (IsOnBreak)
                {
                    return "Red";
                }

                return "Black";
            }
        }

        /// <summary>
        /// Paints two areas from different inputs: the chat box colour is derived from the show
        /// flags, while the label grid takes whatever brush the caller passes.
        /// </summary>
        private void CurrentBackgroundColor(SolidColorBrush color)
        {
            // WPF controls may only be touched from their owning thread, so a call from any other
            // thread re-enters this method through Invoke; Invoke is synchronous, so the caller
            // waits until the painting is done.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ColorDelegate(CurrentBackgroundColor), color);
            }
            else
            {
                // The null check guards only the chat box; the label grid below is painted either
                // way.
                if (mainWindow.chatTextBox != null)
                {
                    // Any exception while colouring the chat box is swallowed, so the label grid
                    // is still painted.
                    try
                    {
                        // Group show is tested before private show, so the box is light blue when
                        // IsOnGroupShow and IsOnShow are both true.
                        if (this.IsOnGroupShow)
                        {
                            mainWindow.chatTextBox.Background = Brushes.LightBlue;
                        }
                        else if (this.IsOnShow)
                        {
                            mainWindow.chatTextBox.Background = Brushes.PaleGreen;
                        }
                        else
                        {
                            mainWindow.chatTextBox.Background = Brushes.White;
                        }
                    }
                    catch
                    {
                    }
                }

                mainWindow.LabelGrid.Background = color;
            }
        }

        /// <summary>
        /// A getter with side effects: besides building the text, it repaints backgrounds and can
        /// end the limbo period, so every binding re-read repeats that work. States are tested in
        /// order and the first match wins: break, fake, show, group, party, limbo, offline, online.
        /// </summary>
        public string CurrentStatusText
        {
            get
            {
                string st = "Current Status: ";

                if(IsOnBreak)
                {
                    // Only the Minutes and Seconds components are shown, each padded to two
                    // digits. A break started 3 min 7 s ago reads On Break 03:07, and one of 1 h 5
                    // min 30 s reads On Break 05:30, because the hour is not shown.
                    TimeSpan ts = DateTime.Now - timeStartedBreak;
                    st += (String.Format("On Break {0}{1}:{2}{3}",
                        ts.Minutes < 10 ? "0" : "",
                        ts.Minutes,
                        ts.Seconds < 10 ? "0" : "",
                        ts.Seconds));

                    CurrentBackgroundColor(Brushes.White);
                }
                else if(IsOnFake)
                {
                    // A fake show during which IsOnShow is also true reports In Show with the show
                    // colour; otherwise a fake show is shown in light yellow.
                    if (!IsOnShow)
                    {
                        st += "On Fake Show";
                        CurrentBackgroundColor(Brushes.LightYellow);
                    }
                    else
                    {
                        st += "In Show";
                        CurrentBackgroundColor(Brushes.PaleGreen);
                    }

                }
                else if(IsOnShow)
                {
                    st += "In Show";
                    CurrentBackgroundColor(Brushes.PaleGreen);
                }
                else if(IsOnGroup)
                {
                    st += "In Group Show";
                    CurrentBackgroundColor(Brushes.LightBlue);
                }
                else if(IsOnParty)
                {
                    st += "In Party Show";
                    CurrentBackgroundColor(Brushes.HotPink);
                }
                else if(DoLimbo)
                {
                    // Only the remainder of afterShowTimer modulo 60 is shown, padded to two
                    // digits: 45 gives In Open in 45 seconds and 7 gives In Open in 07 seconds.
                    int secs = afterShowTimer % 60;
                    st += String.Format("In Open in {0}{1} seconds", secs < 10 ? "0" : "", secs);
                    // Limbo ends only when this getter sees exactly zero. The tick handler
                    // decrements the counter just before re-announcing this property, so the zero
                    // is seen on the tick where it happens. The DoLimbo setter raises nothing, so
                    // the batch refresh is needed here to update dependent controls.
                    if(afterShowTimer == 0)
                    {
                        DoLimbo = false;
                        UpdateMainFormProperties();
                    }
                    CurrentBackgroundColor(Brushes.Yellow);
                }
                else if (!IsOnChat)
                {
                    st += "Offline";
                    CurrentBackgroundColor(Brushes.White);
                }
                else
                {
                    st += "Online";
                    CurrentBackgroundColor(Brushes.White);
                }

                return st;
            }
        }

        /// <summary>
        /// Elapsed time since timeLoggedIn as HH:MM:SS, or all zeros when not on chat. It uses the
        /// Hours component, which excludes whole days: 1 h 2 min 3 s gives 01:02:03, but 25 h gives
        /// 01:00:00.
        /// </summary>
        public string TimeOnlineText
        {
            get
            {
                if (!IsOnChat)
                    return "00:00:00";

                TimeSpan ts = DateTime.Now - this.timeLoggedIn;
                return String.Format("{0}{1}:{2}{3}:{4}{5}",
                    ts.Hours < 10 ? "0" : "",
                    ts.Hours,
                    ts.Minutes < 10 ? "0" : "",
                    ts.Minutes,
                    ts.Seconds < 10 ? "0" : "",
                    ts.Seconds);
            }
        }

        /// <summary>
        /// Same format and rules as TimeOnlineText, measured from timeStartedParty and only while
        /// IsOnParty is true.
        /// </summary>
        public string PartyTimeOnlineText
        {
            get
            {
                if (!IsOnParty)
                    return "00:00:00";

                TimeSpan ts = DateTime.Now - this.timeStartedParty;
                return String.Format("{0}{1}:{2}{3}:{4}{5}",
                    ts.Hours < 10 ? "0" : "",
                    ts.Hours,
                    ts.Minutes < 10 ? "0" : "",
                    ts.Minutes,
                    ts.Seconds < 10 ? "0" : "",
                    ts.Seconds);
            }

        }

        /// <summary>
        /// Splits groupSecondsRemaining into minutes and seconds, each padded to two digits: 125
        /// gives 02:05. Minutes are not capped at 59, so 3700 gives 61:40.
        /// </summary>
        public string GroupTimerText
        {
            get
            {
                int minutes = groupSecondsRemaining / 60;
                int seconds = groupSecondsRemaining % 60;

                return String.Format("{0}{1}:{2}{3}",
                    minutes < 10 ? "0" : "",
                    minutes,
                    seconds < 10 ? "0" : "",
                    seconds);
            }
        }

        /// <summary>
        /// Read from Kiiroo on every access with no caching; no change notification for this name
        /// is raised here.
        /// </summary>
        public string KiirooDevice
        {
            get
            {
                return Kiiroo.LocalDevice;
            }
        }

        public string KiirooStatus
        {
            get
            {
                return Kiiroo.ConnectedDeviceName;
            }
        }
        
        /// <summary>
        /// Device menu labels name the action the toggle will take next: Disable while the device
        /// flag is on, Enable while it is off. Each device's IsOn* setter re-announces only its own
        /// header.
        /// </summary>
        public string ShockSpotHeader
        {
            get
            {
                string s = "";

                if (IsOnShockSpot)
                {
                    s = "Disable ShockSpot";
                }
                else
                {
                    s = "Enable ShockSpot";
                }

                return s;
            }
        }
        
        public string KiirooOnyxHeader
        {
            get
            {
                string s = "";

                if (IsOnOnyx)
                {
                    s = "Disable Onyx";
                }
                else
                {
                    s = "Enable Oynx";
                }

                return s;
            }
        }
        
        public string KiirooPearlHeader
        {
            get
            {
                string s = "";

                if (IsOnPearl)
                {
                    s = "Disable Pearl";
                }
                else
                {
                    s = "Enable Pearl";
                }

                return s;
            }
        }

        public string OhMiBodHeader
        {
            get
            {
                string s = "";

                if (IsOnOhMiBod)
                {
                    s = "Disable OhMiBod";
                }
                else
                {
                    s = "Enable OhMiBod";
                }

                return s;
            }
        }
        /// <summary>
        /// Follows the same enable/disable pattern, keyed on IsOnFeelApp rather than on the
        /// FeelAppActive or AllowFeelApp settings.
        /// </summary>
        public string FeelAppHeader
        {
            get
            {
                string s = "";

                if (IsOnFeelApp)
                {
                    s = "Disable Feel App";
                }
                else
                {
                    s = "Enable Feel App";
                }

                return s;
            }
        }

        /// <summary>
        /// Its signature matches System.Timers.Timer.Elapsed, so it may run off the UI thread; for
        /// this reason CurrentBackgroundColor, reached through the status getter, checks dispatcher
        /// access. Both counters drop on every tick whatever the current state.
        /// </summary>
        private void OnOneSecondTimerTick(object sender, ElapsedEventArgs e)
        {
            groupSecondsRemaining--;
            NotifyChange("GroupTimerText");

            // The decrement comes before the CurrentStatusText notification, so the status getter
            // sees the new value, including the exact zero that ends limbo.
            afterShowTimer--;
            NotifyChange("CurrentStatusText");
            NotifyChange("CurrentStatusColor");
            NotifyChange("TimeOnlineText");
            NotifyChange("PartyTimeOnlineText");

            mainWindow.UpdateInShowTimeleft();
            // The count is rebuilt from the customer list's item count on every tick, read on the
            // window's thread: 12 items gives # Users: 12.
            this.LabelCustomerCountText = "# Users: " + mainWindow.Dispatcher.Invoke(() => mainWindow.CustomerListView.Items.Count).ToString();
        }
        /// <summary>
        /// Uses Hidden, which keeps the button's layout space, whereas the tab properties below use
        /// Collapsed and free that space.
        /// </summary>
        public Visibility InShowButtonVisible
        {
            get
            {
                if(IsOnShow)
                    return Visibility.Visible;

                return Visibility.Hidden;
            }
        }

        public Visibility GroupTabVisible
        {
            get
            {
                if (IsOnGroup)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility PartyTabVisible
        {
            get
            {
                if (IsOnParty)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        public Visibility QuickMessageVisible
        {
            get
            {
                if (QMToolBarVisible)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        public Visibility KiirooTabVisible
        {
            get
            {
                if (IsOnKiiroo)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Tied to UseFFMPEG, whose setter re-announces this property.
        /// </summary>
        public Visibility PreviewIsVisible
        {
            get
            {
                if (UseFFMPEG)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Keyed on AllowFeelApp and listed in the UpdateMainFormProperties batch; Hidden keeps the
        /// layout from shifting when the control disappears.
        /// </summary>
        public Visibility FeelAppVisible
        {
            get
            {
                if (AllowFeelApp)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }
        
        /// <summary>
        /// The core show flags (show, chat, break, fake, party, group) all refresh the whole
        /// control batch when set, so button states follow at once. The status text and colours
        /// change on the next tick, because CurrentStatusText is not in that batch.
        /// </summary>
        public bool IsOnShow
        {
            get
            {
                return onShow;
            }
            set
            {
                onShow = value;
                UpdateMainFormProperties();
            }
        }
        public bool IsOnChat
        {
            get
            {
                return this.onChat;
            }
            set
            {
                this.onChat = value;
                UpdateMainFormProperties();
            }
        }

        public bool IsOnBreak
        {
            get
            {
                return onBreak;
            }
            set
            {
                onBreak = value;
                UpdateMainFormProperties();
            }
        }

        public bool IsOnFake
        {
            get
            {
                return onFake;
            }
            set
            {
                onFake = value;
                UpdateMainFormProperties();
            }
        }
        public bool IsOnParty
        {
            get
            {
                return onParty;
            }
            set
            {
                onParty = value;
                UpdateMainFormProperties();
            }
        }

        public bool IsOnGroup
        {
            get
            {
                return onGroup;
            }
            set
            {
                onGroup = value;
                UpdateMainFormProperties();
            }
        }
        
        /// <summary>
        /// Re-announces only the Kiiroo tab visibility; the button batch is not refreshed.
        /// </summary>
        public bool IsOnKiiroo
        {
            get
            {
                return onKiiroo;
            }
            set
            {
                onKiiroo = value;
                NotifyChange("KiirooTabVisible");
            }
        }
        
        /// <summary>
        /// Re-announces only GroupButtonEnabled; the chat box colour that depends on this flag
        /// changes the next time CurrentBackgroundColor runs.
        /// </summary>
        public bool IsOnGroupShow
        {
            get
            {
                return onGroupShow;
            }
            set
            {
                onGroupShow = value;
                NotifyChange("GroupButtonEnabled");
            }
        }

        /// <summary>
        /// Raises no notification, so a caller that changes it must refresh the form itself, as
        /// CurrentStatusText does after clearing it.
        /// </summary>
        public bool DoLimbo
        {
            get
            {
                return this.doLimbo;
            }
            set
            {
                doLimbo = value;
            }
        }

        public bool VolumeSliderEnabled
        {
            get
            {
                return this.volumeSliderEnabled;
            }
            set
            {
                volumeSliderEnabled = value;
                NotifyChange("VolumeSliderEnabled");
            }
        }

        /// <summary>
        /// This getter also writes the volumeOpacity and volumeSliderEnabled fields: 0.3 and
        /// disabled when muted, 1.0 and enabled otherwise. Writing the fields bypasses their
        /// setters, so VolumeOpacity is not re-announced here and its bound value changes only when
        /// something else raises that name.
        /// </summary>
        public string MuteImagePath
        {
            get
            {
                if(this.AudioMuted)
                {
                    volumeOpacity = 0.3;
                    volumeSliderEnabled = false;
                    return "Resources\\volume-icon-off.png";
                }
                else
                {
                    volumeOpacity = 1.0;
                    volumeSliderEnabled = true;
                    return "Resources\\volume-icon-on.png";
                }
            }
        }

        public double VolumeOpacity
        {
            get
            {
                return volumeOpacity;
            }
            set
            {
                volumeOpacity = value;
                NotifyChange("VolumeOpacity");
            }
        }

        /// <summary>
        /// The Kiiroo panel properties each re-announce only their own name when set.
        /// </summary>
        public bool KiirooUserListView
        {
            get
            {
                return this.kiirooUserListView;
            }
            set
            {
                kiirooUserListView = value;
                NotifyChange("KiirooUserListView");
            }
        }
        
        public string KiirooInstructions
        {
            get
            {
                return this.kiirooInstructions;
            }
            set
            {
                kiirooInstructions = value;
                NotifyChange("KiirooInstructions");
            }
        }
        
        public bool KiirooDisconnectButton
        {
            get
            {
                return this.kiirooDisconnectButton;
            }
            set
            {
                kiirooDisconnectButton = value;
                NotifyChange("KiirooDisconnectButton");
            }
        }

        /// <summary>
        /// The backing field is also public; writing it directly skips the notification, so bound
        /// controls keep showing the old value until the property itself is set.
        /// </summary>
        public bool KiirooEnableButton
        {
            get
            {
                return this.kiirooEnableButton;
            }
            set
            {
                kiirooEnableButton = value;
                NotifyChange("KiirooEnableButton");
            }
        }

        public bool IsOnShockSpot
        {
            get
            {
                return this.onShockSpot;
            }
            set
            {
                onShockSpot = value;
                NotifyChange("ShockSpotHeader");
            }
        }

        public bool IsOnOnyx
        {
            get
            {
                return this.onOnyx;
            }
            set
            {
                onOnyx = value;
                NotifyChange("KiirooOnyxHeader");
            }
        }

        public bool IsOnPearl
        {
            get
            {
                return this.onPearl;
            }
            set
            {
                onPearl = value;
                NotifyChange("KiirooPearlHeader");
            }
        }

        public bool IsOnOhMiBod
        {
            get
            {
                return this.onOhMiBod;
            }
            set
            {
                onOhMiBod = value;
                NotifyChange("OhMiBodHeader");
            }
        }

        /// <summary>
        /// Separate from FeelAppActive and AllowFeelApp; setting it only refreshes the menu label.
        /// </summary>
        public bool IsOnFeelApp
        {
            get
            {
                return this.isOnFeelApp;
            }
            set
            {
                isOnFeelApp = value;
                NotifyChange("FeelAppHeader");
            }
        }

        public DateTime TimeLoggedIn
        {
            get
            {
                return this.timeLoggedIn;
            }
        }

        public string StartChatButtonLabelText
        {
            get
            {
                if (!IsOnChat)
                    return "Start Chat";
                else
                    return "Stop Chat";
            }
        }

        public bool AlertMonitorButtonEnabled
        {
            get
            {
                return IsOnChat;
            }
        }

        /// <summary>
        /// True only when on chat and idle: not on break, show, fake, group or party, and the
        /// config permits offers. It dereferences config, so config must be assigned before any
        /// binding reads this property.
        /// </summary>
        public bool ShowOffersButtonEnabled
        { 
            get
            {
                return IsOnChat && !IsOnBreak && !IsOnShow && !IsOnFake && !IsOnGroup && !IsOnParty && config.permissionAllowOffers;
            }
        }

        /// <summary>
        /// Follows IsCapturing, whose setter refreshes the batch that includes this property; the
        /// button stays disabled until IsCapturing is set true.
        /// </summary>
        public bool StartButtonEnabled
        {
            get
            {
                return IsCapturing;
            }
        }

        public string BreakButtonLabelText
        {
            get
            {
                if(!IsOnBreak)
                    return "Start Break";

                return "Stop Break";
            }
        }

        // Accessor to retrieve the performer name
        private string Username { get; set; }

        // Accessor to retrieve the password
        private string Password { get; set; }

        public bool? DialogResult { get; set; }

        public string Version
        {
            get
            {
                return version;
            }
        }

        public SysPerformer Performer
        {
            get { return performer; }
            set { performer = value; }
        }

        /// <summary>
        /// Returns the list itself rather than a copy, so changes made by callers are shared with
        /// this object.
        /// </summary>
        public ArrayList Proposals
        {
            get
            {
                return proposals;
            }
        }

        public WebAppConfig ConfigInfo
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// The setter replaces the list wholesale; anyone still holding the old reference keeps
        /// working on the old list.
        /// </summary>
        public List<ChatManager> ChatManagers
        {
            get
            {
                return chatManagers;
            }
            set
            {
                chatManagers = value;
            }
        }

        /// <summary>
        /// Returns cs.PublicName, or the fixed text Not Connected while cs is null.
        /// </summary>
        public string GetChatServerName()
        {
            if (cs != null)
            {
                return cs.PublicName;
            }
            return "Not Connected";
        }

        public bool LogOff
        {
            get { return logOff; }
            set { logOff = value; }
        }
        
        public bool ShowPartyDialog
        {
            get { return showPartyDialog; }
            set { showPartyDialog = value; }
        }
        /// <summary>
        /// The sound and dialog flags are stored as plain values with no change notification, so
        /// bound controls do not see changes made in code.
        /// </summary>
        public bool PlayShowSound
        {
            get { return playShowSound; }
            set { playShowSound = value; }
        }
        public bool PlayGroupSound
        {
            get { return playGroupSound; }
            set { playGroupSound = value; }
        }
        public bool PlayTipSound
        {
            get { return playTipSound; }
            set { playTipSound = value; }
        }
        public bool PlayOldTipSound
        {
            get { return playOldTipSound; }
            set { playOldTipSound = value; }
        }
        public bool PlayPledgeSound
        {
            get { return playPledgeSound; }
            set { playPledgeSound = value; }
        }
        public bool PlayFreeVoteSound
        {
            get { return playFreeVoteSound; }
            set { playFreeVoteSound = value; }
        }
        public bool PlayBoostSound
        {
            get { return playBoostSound; }
            set { playBoostSound = value; }
        }
        public bool AllowingVideoExternal
        {
            get { return allowingVideoExternal; }
            set { allowingVideoExternal = value; }
        }

        /// <summary>
        /// Every blocking and permission setter in this group refreshes the whole control batch, so
        /// the listed buttons and labels are re-evaluated after each change.
        /// </summary>
        public bool BlockingBasicChat
        {
            get { return blockingBasicChat; }
            set
            {
                blockingBasicChat = value;
                UpdateMainFormProperties();
            }
        }

        public bool BlockingGuestChat
        {
            get { return blockingGuestChat; }
            set
            { 
                blockingGuestChat = value;
                UpdateMainFormProperties();
            }
        }

        public bool BlockingFCWhisper
        {
            get { return blockingFCWhisper; }
            set
            {
                blockingFCWhisper = value;
                UpdateMainFormProperties();
            }
        }

        public bool BlockingPaidWhisper
        {
            get { return blockingPaidWhisper; }
            set
            {
                blockingPaidWhisper = value;
                UpdateMainFormProperties();
            }
        }

        public bool BlockingVIPWhisper
        {
            get { return blockingVIPWhisper; }
            set
            { 
                blockingVIPWhisper = value;
                UpdateMainFormProperties();
            }
        }

        public bool PermissionBlockGuestChat
        {
            get { return permissionBlockGuestChat; }
            set
            {
                permissionBlockGuestChat = value;
                UpdateMainFormProperties();
            }
        }

        public bool PermissionBlockBasicChat
        {
            get { return permissionBlockBasicChat; }
            set
            {
                permissionBlockBasicChat = value;
                UpdateMainFormProperties();
            }
        }

        /// <summary>
        /// Unlike the neighbouring permission setters, this one raises nothing. Its name is in the
        /// UpdateMainFormProperties batch, so bindings update only when that batch runs for another
        /// reason.
        /// </summary>
        public bool PermissionVideoExternal
        {
            get { return permissionVideoExternal; }
            set
            {
                permissionVideoExternal = value;
            }
        }
        public string Topic
        {
            get { return topic; }
            set { topic = value; }
        }

        /// <summary>
        /// Refreshes the whole batch, which includes StartButtonEnabled, so the start button
        /// follows capture state immediately.
        /// </summary>
        public bool IsCapturing
        {
            get { return this.isCapturing; }
            set
            {
                this.isCapturing = value;
                this.UpdateMainFormProperties();
            }
        }

        public string VideoDeviceName
        {
            get { return videoDeviceName; }
            set { videoDeviceName = value; }
        }
        public string AudioDeviceName
        {
            get { return audioDeviceName; }
            set { audioDeviceName = value; }
        }

        /// <summary>
        /// The audio and video encoding parameters below are stored as given, without validation or
        /// notification.
        /// </summary>
        public int Channels
        {
            get { return channels; }
            set { channels = value; }
        }

        public string AspectRatio
        {
            get { return aspectRatio; }
            set { aspectRatio = value; }
        }

        public int AudioBitrate
        {
            get { return audioBitrate; }
            set { audioBitrate = value; }
        }

        public int VideoBitrate
        {
            get { return videoBitrate; }
            set { videoBitrate = value; }
        }

        public int FrameRate
        {
            get { return frameRate; }
            set { frameRate = value; }
        }

        public long CaptureInterval
        {
            get { return captureInterval; }
            set { captureInterval = value; }
        }

        public int VideoCaptureWidth
        {
            get { return videoCaptureWidth; }
            set { videoCaptureWidth = value; }
        }

        public int VideoCaptureHeight
        {
            get { return videoCaptureHeight; }
            set { videoCaptureHeight = value; }
        }

        public int SampleRate
        {
            get { return sampleRate; }
            set { sampleRate = value; }
        }

        public bool ForceSingleThread
        {
            get { return forceSingleThread; }
            set { forceSingleThread = value; }
        }

        public string EncodingQuality
        {
            get { return encodingQuality; }
            set { encodingQuality = value; }
        }

        /// <summary>
        /// The only encoder flag here that notifies: it re-announces PreviewIsVisible so the
        /// preview appears or collapses with it.
        /// </summary>
        public bool UseFFMPEG
        {
            get { return useFFMPEG; }
            set { useFFMPEG = value; NotifyChange("PreviewIsVisible"); }
        }

        public bool UseFMLE
        {
            get { return useFMLE; }
            set { useFMLE = value; }
        }

        public bool UseExternal
        {
            get { return useExternal; }
            set { useExternal = value; }
        }

        /// <summary>
        /// A read-only property over a public field, so the value can still change without going
        /// through this property and without notification.
        /// </summary>
        public bool KiirooEnabledForAll
        {
            get 
            { 
                return kiirooEnabledForAll; 
            }
        }

        /// <summary>
        /// Returns the list itself rather than a copy.
        /// </summary>
        public ArrayList KiirooUsers
        {
            get {
                    return kiirooUsers; 
                }
        }

        /// <summary>
        /// DirectShowLib device handles for the selected camera and microphone, stored and returned
        /// as they are.
        /// </summary>
        public DsDevice VideoDevice
        {
            get { return videoDevice; }
            set { videoDevice = value; }
        }

        public DsDevice AudioDevice
        {
            get { return audioDevice; }
            set { audioDevice = value; }
        }

        public bool AutoUnmuteAudio
        {
            get { return autoUnmuteAudio; }
            set { autoUnmuteAudio = value; }
        }

        public bool AudioMuted
        {
            // Setting this raises nothing; the mute icon, opacity and slider reflect it only after
            // MuteImagePath is re-read, which UpdateMainFormProperties triggers.
            get { return audioMuted; }
            set { audioMuted = value; }
        }

        public bool AutoConfig
        {
            get { return autoConfig; }
            set { autoConfig = value; }
        }

        public string AllResolutions
        {
            get { return allResolutions; }
        }

        public int ClusterId
        {
            get { return clusterId; }
            set { clusterId = value; }
        }

        public Broadcaster.RESOLUTION OutputResolution
        {
            get { return outputResolution; }
        }

        // Accessor to retrieve the video host
        public string VideoHost
        {
            // Read from broadcaster on each access with no cached copy; this throws
            // NullReferenceException if broadcaster has not been assigned.
            get { return broadcaster.EgressServerHostname; }
        }

        // Accessor to retrieve the Ingest video host
        public string IngestVideoHost
        {
            // Same rule as VideoHost: read from broadcaster on every access.
            get { return broadcaster.IngestServerHostname; }
        }

        // Accessor to display the customers extra info
        public bool ShowExtraInfo
        {
            get { return showExtraInfo; }
            set { showExtraInfo = value; }
        }

        // Accessor to display debug info
        public bool ShowDebugInfo
        {
            get { return showDebugInfo; }
            set { showDebugInfo = value; }
        }

        public string FmleLocation
        {
            get { return fmleLocation; }
            set { fmleLocation = value; }
        }

        public bool WebVersionApproved
        {
            get { return webVersionApproved; }
            set { webVersionApproved = value; }
        }

        public bool UseMultipleLogs
        {
            get { return useMultipleLogs; }
            set { useMultipleLogs = value; }
        }

        public string UserAppDir
        {
            get 
            { 
                return userAppDir;
            }
            set 
            { 
                userAppDir = value; 
            }
        }   

        public bool AllowRewards
        {
            get { return allowRewards; }
            set { allowRewards = value; }
        }

        public bool FeelAppActive
        {
            get { return feelAppActive; }
            set { feelAppActive = value; }
        }

        public bool AllowReferred
        {
            get { return allowReferred; }
            set { allowReferred = value; }
        }

        public string FmleXml
        {
            get { return fmleXml; }
        }

        public bool AllowTipAnimation
        {
            get { return allowTipAnimation; }
            set { allowTipAnimation = value; }
        }

        /// <summary>
        /// Forced broadcast flag, width, height, frame rate and bit rate are stored as given;
        /// nothing here checks them against one another or against the capture settings.
        /// </summary>
        public bool ForceBroadcastSettings
        {
            get { return forceBroadcastSettings; }
            set { forceBroadcastSettings = value; }
        }
        public int ForceBroadcastWidth
        {
            get { return forceBroadcastWidth; }
            set { forceBroadcastWidth = value; }
        }
        public int ForceBroadcastHeight
        {
            get { return forceBroadcastHeight; }
            set { forceBroadcastHeight = value; }
        }
        public int ForceBroadcastFrameRate
        {
            get { return forceBroadcastFrameRate; }
            set { forceBroadcastFrameRate = value; }
        }
        public int ForceBroadcastBitRate
        {
            get { return forceBroadcastBitRate; }
            set { forceBroadcastBitRate = value; }
        }

        /// <summary>
        /// The forced capture values follow the same rule as the broadcast ones: plain storage with
        /// no checks and no notification.
        /// </summary>
        public bool ForceCaptureSettings
        {
            get { return forceCaptureSettings; }
            set { forceCaptureSettings = value; }
        }
        public int ForceCapturePixFmt
        {
            get { return forceCapturePixFmt; }
            set { forceCapturePixFmt = value; }
        }
        public int ForceCaptureWidth
        {
            get { return forceCaptureWidth; }
            set { forceCaptureWidth = value; }
        }
        public int ForceCaptureHeight
        {
            get { return forceCaptureHeight; }
            set { forceCaptureHeight = value; }
        }
        public int ForceCaptureFrameRate
        {
            get { return forceCaptureFrameRate; }
            set { forceCaptureFrameRate = value; }
        }
        public int ForceCaptureBitRate
        {
            get { return forceCaptureBitRate; }
            set { forceCaptureBitRate = value; }
        }

        /// <summary>
        /// These values can be set through the properties or through their public fields, and
        /// neither path raises a notification.
        /// </summary>
        public bool HasSpeedTestBeforeLogin
        {
            get { return hasSpeedTestBeforeLogin; }
            set { hasSpeedTestBeforeLogin = value; }
        }
        public double FirstSpeedTestUploadSpeed
        {
            get { return firstSpeedTestUploadSpeed; }
            set { firstSpeedTestUploadSpeed = value; }
        }
        public double FirstSpeedTestLatency
        {
            get { return firstSpeedTestLatency; }
            set { firstSpeedTestLatency = value; }
        }
        /// <summary>
        /// The two enable flags raise nothing, while threshold, attack and hold re-announce their
        /// own names so bound controls follow changes made in code.
        /// </summary>
        public bool EnableNoiseGate
        {
            get { return enableNoiseGate; }
            set { enableNoiseGate = value; }
        }
        public double NoiseGateThreshold
        {
            get { return noiseGateThreshold; }
            set { noiseGateThreshold = value; NotifyChange("NoiseGateThreshold");}
        }
        public int NoiseGateAttack
        {
            get { return noiseGateAttack; }
            set { noiseGateAttack = value; NotifyChange("NoiseGateAttack"); }
        }
        public int NoiseGateHold
        {
            get { return noiseGateHold; }
            set { noiseGateHold = value; NotifyChange("NoiseGateHold"); }
        }
        public bool EnableNoiseGateBaselineTest
        {
            get { return enableNoiseGateBaselineTest; }
            set { enableNoiseGateBaselineTest = value; }
        }

        /// <summary>
        /// The test and previous ingest and egress settings are independent plain values: setting a
        /// Use flag does not fill in its host string, and setting a string does not set the flag.
        /// </summary>
        public bool UseTestIngest
        {
            get { return useTestIngest; }
            set
            {
                useTestIngest = value;
            }
        }
        public string TestIngest
        {
            get { return testIngest; }
            set { testIngest = value; }
        }

        public bool UseTestEgress
        {
            get { return useTestEgress; }
            set { useTestEgress = value; }
        }
        public string TestEgress
        {
            get { return testEgress; }
            set { testEgress = value; }
        }
        public string PreviousIngest
        {
            get { return prevIngest; }
            set { prevIngest = value; }
        }
        public string PreviousEgress
        {
            get { return prevEgress; }
            set { prevEgress = value; }
        }
    }
}
