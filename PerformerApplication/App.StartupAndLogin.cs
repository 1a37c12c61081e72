/*
 * Holds the application object's startup, login flow and the bound properties that drive the main
 * window's controls. Startup rejects a second instance and parses command-line switches into
 * static or instance settings. It then builds and shows the main window, checks web services, the
 * app version and the browser version, creates the broadcaster, and runs the login. Login is a
 * state loop: step one authenticates, loads the performer's config and starts a speed test thread,
 * and later steps run until the finished state, after which the finishing pass loads notes and
 * quick messages and starts video. Most button-enabled properties are computed on each read from
 * the shared IsOn flags and config permissions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.IO;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Web;

using Common.Chat;
using Common.Util;

using Performer_Application_v5.x;
using Performer_Application_v5.x.Browser;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// A break is only offered while chatting with no show, fake, group or party running, so
        /// those modes can't overlap a break.
        /// </summary>
        public bool BreakButtonEnabled
        {
            get { return IsOnChat && !IsOnShow && !IsOnFake && !IsOnGroup && !IsOnParty; }
        }

        /// <summary>
        /// Returns the stored backing field rather than computing from the IsOn flags like the
        /// neighbouring properties.
        /// </summary>
        public bool AcceptGroupChatButtonEnabled
        {
            get { return acceptGroupChatButtonEnabled; }
        }

        public bool ChatTextBoxEnabled
        {
            get { return IsOnChat && !IsOnBreak; }
        }

        public bool ChatSendButtonEnabled
        {
            get { return IsOnChat && !IsOnBreak; }
        }

        /// <summary>
        /// Needs both an active chat and the clear-chat permission from the performer's config, so
        /// a performer without that permission never sees it enabled.
        /// </summary>
        public bool ClearChatButtonEnabled
        {
            get { return IsOnChat && config.permissionClearChat; }
        }

        public bool LogoutButtonEnabled
        {
            get { return IsOnChat; }
        }

        /// <summary>
        /// Settings stay locked while chatting or in any kind of show, so they can only change
        /// between sessions.
        /// </summary>
        public bool SettingsButtonEnabled
        {
            get { return !IsOnShow && !IsOnParty && !IsOnGroupShow && !IsOnChat; }
        }

        public string FakeShowButtonLabelText
        {
            get { return IsOnFake ? "Stop Fake" : "Start Fake";}
        }

        public bool FakeShowButtonEnabled
        {
            // The longest guard here: a fake show needs an active chat, no real, group or party
            // show, no break, DoLimbo off and the fake-show permission.
            get { return IsOnChat && !IsOnShow && !IsOnBreak && !IsOnGroup && !IsOnParty && !DoLimbo && config.permissionFakeShow; }
        }

        public bool ChangeRateButtonEnabled
        {
            // The rate can change during a show only when the current login type's group is
            // PREMIUM_VIDEO; in every other group any show blocks it, and
            // config.allowLoginTypeSwitch must also be set.
            get
            {
                return IsOnChat && (!IsOnShow || currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.PREMIUM_VIDEO) && !IsOnBreak && 
                    !IsOnFake && !IsOnGroup && !IsOnParty && config.allowLoginTypeSwitch;
            }
        }

        public string GroupButtonLabelText
        {
            get { return IsOnGroup ? "Stop Group" : "Start Group"; }
        }

        public bool GroupButtonEnabled
        {
            // Unlike the party button, this also checks IsOnGroupShow, so a group can't be started
            // or stopped once its show is running.
            get
            {
                return IsOnChat && !IsOnShow && !IsOnBreak && !IsOnFake && !IsOnParty &&
                    !DoLimbo && !IsOnGroupShow && config.permissionGroupChat;
            }
        }

        public string PartyButtonLabelText
        {
            get { return IsOnParty ? "Stop Party" : "Start Party"; }
        }

        public bool PartyButtonEnabled
        {
            // Mirrors the group button's guard with the party and group flags swapped, plus the
            // party-chat permission.
            get
            {
                return IsOnChat && !IsOnShow && !IsOnBreak && !IsOnFake && !IsOnGroup &&
                    !DoLimbo && config.permissionPartyChat;
            }
        }

        public bool InteractiveDevicesEnabled
        {
            get
            {
                // Any nonzero value of allowedInteractiveDevices counts as allowed; the value
                // itself isn't examined.
                return config.allowedInteractiveDevices != 0;
            }
        }

        public bool FeelAppEnabled
        {
            get
            {
                // Requires both a nonzero allowedInteractiveDevices and allowFeelApp, so the feel
                // app can't be on when interactive devices are off.
                return config.allowedInteractiveDevices != 0 && config.allowFeelApp;
            }
        }

        public bool AllowFeelApp
        {
            get { return allowFeelApp; }
            // The setter raises a change for FeelAppVisible instead of its own name, so bindings
            // on FeelAppVisible re-read when this flag changes.
            set 
            { 
                allowFeelApp = value;
                NotifyChange("FeelAppVisible");
            }
        }

        /// <summary>
        /// The counters below are all kept as display strings; each setter stores the text and
        /// raises a change under its own property name so the bound label updates.
        /// </summary>
        public string TotalCreditsText
        {
            get { return totalCredits; }
            set
            {
                totalCredits = value;
                NotifyChange("TotalCreditsText");
            }
        }

        public string CreditsFromShowsText
        {
            get { return creditsFromShows; }
            set
            {
                creditsFromShows = value;
                NotifyChange("CreditsFromShowsText");
            }
        }

        public string CreditsFromTipsText
        {
            get { return creditsFromTips; }
            set
            {
                creditsFromTips = value;
                NotifyChange("CreditsFromTipsText");
            }
        }

        public string CreditsFromGroupShowsText
        {
            get { return creditsFromGroupShows; }
            set
            {
                creditsFromGroupShows = value;
                NotifyChange("CreditsFromGroupShowsText");
            }
        }

        public string NumberOfTipsText
        {
            get { return numberOfTips; }
            set
            {
                numberOfTips = value;
                NotifyChange("NumberOfTipsText");
            }
        }

        public string NumberOfShowsText
        {
            get { return numberOfShows; }
            set
            {
                numberOfShows = value;
                NotifyChange("NumberOfShowsText");               
            }
        }

        public string PartyTotalCreditsText
        {
            get { return partyTotalCredits; }
            set
            {
                partyTotalCredits = value;
                NotifyChange("PartyTotalCreditsText");
            }
        }

        public string PartyNumberOfTipsText
        {
            get { return partyNumberOfTips; }
            set
            {
                partyNumberOfTips = value;
                NotifyChange("PartyNumberOfTipsText");
            }
        }

        public string MaxCustomersText
        {
            get { return maxCustomers; }
            set
            {
                maxCustomers = value;
                NotifyChange("MaxCustomersText");
            }
        }

        public string LabelCustomerCountText 
        {
            get { return labelCustomerCount; }
            set 
            { 
                labelCustomerCount = value;
                NotifyChange("LabelCustomerCountText");
            }
        }

        public string GroupCreditsReceivedText
        {
            get { return groupCreditsReceivedText; }
            set
            {
                groupCreditsReceivedText = value;
                NotifyChange("GroupCreditsReceivedText");
            }
        }

        public string GroupCreditGoalText
        {
            get { return groupCreditGoalText; }
            set
            {
                groupCreditGoalText = value;
                NotifyChange("GroupCreditGoalText");
            }
        }

        public string GroupLabelText
        {
            // Returns an empty string when no group is running; otherwise the branch order decides
            // the text.
            get 
            {
                string ret = "";
                // groupShowStarted is tested before groupReachedGoal, so once the show has started
                // the text reads "Until Group Show Ends" even though the goal was also reached.
                if (IsOnGroup)
                {
                    if (groupShowStarted)
                    {
                        ret = "Until Group Show Ends";
                    }
                    else if (groupReachedGoal)
                    {
                        ret = "Until Group Show Starts";
                    }
                    else // Neither
                    {
                        ret = "Until Goal Must Be Reached";
                    }
                }

                return ret;
            }
        }

        public string AcceptGroupChatButtonLabel
        {
            get 
            {
                // A true flag swaps the label to "Starting..." while the accept action is in
                // progress.
                return acceptGroupChatStarting ? "Starting..." : "Accept Current Credits and Start"; 
            }
        }

        public bool SetTopicButtonEnabled
        {
            get
            {
                // Same rule as the change-rate button for shows: a running show blocks topic
                // changes unless the login type's group is PREMIUM_VIDEO.
                return IsOnChat && !IsOnBreak && !IsOnFake && (!IsOnShow || currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.PREMIUM_VIDEO);
            }
        }

        public bool ClearTopicButtonEnabled
        {
            get
            {
                return IsOnChat && !IsOnBreak && !IsOnFake && (!IsOnShow || currentLoginTypeInfo.groupId == SysPerformer.PERFORMER_LOGIN_GROUP.PREMIUM_VIDEO);
            }
        }

        public bool QMessageEnabled
        {
            get
            {
                return IsOnChat && !IsOnBreak && !IsOnFake;
            }
        }

        public bool AutoSendQMs
        {
            get { return autoSendQMs; }
            // The setter raises a change for QMToolBarVisible, not AutoSendQMs, so the toolbar's
            // visibility binding re-reads when auto-send flips.
            set 
            { 
                autoSendQMs = value;
                NotifyChange("QMToolBarVisible");
            }
        }

        public bool QMToolBarVisible
        {
            get { return qmToolBarVisible; }
            // The setter raises a change for QuickMessageVisible rather than its own name.
            set 
            { 
                qmToolBarVisible = value;
                NotifyChange("QuickMessageVisible");
            }
        }

        public int AudioLevel
        {
            get { return audioLevel; }
            set
            {
                audioLevel = value;
                NotifyChange("AudioLevel");
            }
        }

        public bool RestartBroadcastButtonEnabled
        {
            get {
                // Uses <=, so with restartBroadcastMaxUses of 2 the button stays enabled for
                // counts 0, 1 and 2 and turns off only at 3.
                return IsOnChat && UseFFMPEG && restartBroadcastCount <= config.restartBroadcastMaxUses; 
            }
        }

        public bool HasURLToDisplay
        {
            // Treats both null and empty contestUrl as having nothing to show.
            get { return (config.contestUrl != null && config.contestUrl != ""); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Check if already running
            var thisprocess = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            // The running instance is counted too, so more than one process with this name means
            // another copy is already up.
            Process[] processes = Process.GetProcessesByName(thisprocess);
            if (processes.Length > 1)
            {
                System.Windows.MessageBox.Show("Performer Application v5 is already running");
                // Shutdown only queues the exit, so the return is what stops the rest of startup
                // from running in this copy.
                Application.Current.Shutdown();
                return;
            }

            base.OnStartup(e);

            pendingLoginTypeInfo = new WebServices.LoginTypeInfo();
            previousLoginTypeInfo = new WebServices.LoginTypeInfo();

            config.htmlChatUrl = "https://www.valrotor.com/chat/pages/pa-html-chat.html";

            System.Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            String appVersion = String.Format("{0}.{1}.{2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
            // Company and product names come from the entry assembly's file version info, which
            // can differ from the executing assembly used for the version.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
            CompanyName = myFileVersionInfo.CompanyName.ToString();
            ProductName = myFileVersionInfo.ProductName.ToString();

            // Set the version for logging purposes
            ChatUtil.AppTag = "performer_app";
            ChatUtil.AppVersion = appVersion;

            // Updated the browser control to the new resgistry version.
            if (!BrowserEmulation.IsBrowserEmulationSet())
                BrowserEmulation.SetBrowserEmulationVersion();

            // Switches are scanned left to right; a switch that takes a value reads e.Args[i + 1]
            // and advances i so the value isn't treated as a switch, and anything unrecognised
            // falls through to the final i++.
            int i = 0;
            while (i < e.Args.Count())
            {
                if (e.Args[i] == "/username" && i + 1 < e.Args.Count())
                {
                    // Username and password are only prefilled into the login form later; they
                    // don't log in by themselves.
                    Username = e.Args[i + 1];
                    i += 2;
                    continue;
                }

                if (e.Args[i] == "/password" && i + 1 < e.Args.Count())
                {
                    Password = e.Args[i + 1];
                    i += 2;
                    continue;
                }

                // Both "/dev" and a bare "d" turn on dev mode.
                if (e.Args[i] == "/dev" || e.Args[i] == "d")
                {
                    ChatUtil.DevMode = true;
                    StandardDialogs.ShowInfo("You are running the program in \"dev-mode\". All web-services will use the dev-URLs.", "Dev-mode");
                    i++;
                    continue;
                }

                if (e.Args[i] == "/staging")
                {
                    // Staging mode also sets DevMode, so code that checks only DevMode still takes
                    // the dev path when staging is on.
                    ChatUtil.StagingMode = true;
                    ChatUtil.DevMode = true;
                    StandardDialogs.ShowInfo("You are running the program in \"staging-mode\". All web-services will use the staging and dev-URLs.", "Staging-mode");
                    i++;
                    continue;
                }

                if (e.Args[i] == "/fms")
                {
                    // The value exists only if another argument follows; without it the user is
                    // told and the process exits with code 48 once the box is dismissed.
                    if (e.Args.Length > i + 1)
                    {
                        FMS.UseTestFMS = true;
                        FMS.TestFMS = e.Args[i + 1];
                        // This i++ moves onto the value, and the final i++ of the next pass steps
                        // past it because the value matches no switch.
                        i++;
                        StandardDialogs.ShowInfo("The Flash Media Server '" + FMS.TestFMS + "' will be used.", "Specific FMS used");
                    }
                    else
                    {
                        if (System.Windows.MessageBox.Show("No Flash Media Server name supplied!", "Argument error", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                // Overrides all other ingest servers configs from cache, 
                // and allows specifying specific ingest to use
                if (e.Args[i] == "/ingest")
                {
                    if (e.Args.Length > i + 1)
                    {
                        UseTestIngest = true;
                        TestIngest = e.Args[i + 1];
                        i++;
                        StandardDialogs.ShowInfo(
                            "The Ingest Server '" + TestIngest + "' will be used.",
                            "Specific FMS used");
                    }
                    else
                    {
                        if (System.Windows.MessageBox.Show("No Ingest Server name supplied!", "Argument error", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                // Overrides all other egress servers configs, 
                // and allows specifying specific egress to use
                if (e.Args[i] == "/egress")
                {
                    if (e.Args.Length > i + 1)
                    {
                        UseTestEgress = true;
                        TestEgress = e.Args[i + 1];
                        i++;
                        StandardDialogs.ShowInfo(
                            "The Egress Server '" + TestEgress + "' will be used.",
                            "Specific FMS used");
                    }
                    else
                    {
                        if (System.Windows.MessageBox.Show("No Egress Server name supplied!", "Argument error", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                if (e.Args[i] == "/cm")
                {
                    if (e.Args.Length > i + 1)
                    {
                        ChatManager.TestManagerName = e.Args[i + 1];
                        i++;
                        StandardDialogs.ShowInfo("The Chat Manager '" + ChatManager.TestManagerName + "' will be used.", "Specific Chat Manager used");
                    }
                    else
                    {
                        if (System.Windows.MessageBox.Show("No Chat Manager name supplied!", "Argument error", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                if (e.Args[i] == "/u")
                {
                    ShowExtraInfo = true;
                    i++;
                    continue;
                }

                if (e.Args[i] == "/db")
                {
                    ShowDebugInfo = true;
                    i++;
                    StandardDialogs.ShowInfo("The audio debug feature is active. This will show the audio callback and number of audio frames received in the chat area.", "Audio Debug Active");
                    continue;
                }

                if (e.Args[i] == "/fmle")
                {
                    if (e.Args.Length > i + 1)
                    {
                        FmleLocation = e.Args[i + 1];
                        i++;
                        StandardDialogs.ShowInfo("Flash Media Live Encoder is located at: '" + FmleLocation, "Non-Standard FMLE Location");
                    }
                    else
                    {
                        if (System.Windows.MessageBox.Show("No Flash Media Live Encoder Location Specified", "Invalid FMLE Location.", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                // Allows specification of serverlogging error level on application startup (0-5)
                if (e.Args[i] == "/loglevel")
                {
                    bool loglevel_ok = false;
                    if (e.Args.Length > i + 1)
                    {
                        // Only values 0 through 5 are accepted; anything else, or no following
                        // argument, ends the process with code 48 after the message.
                        int logLevel = Conversion.StrToInt(e.Args[i + 1]);

                        if (logLevel >= 0 && logLevel <= 5)
                        {
                            // i is advanced only in the success branch, so on a bad value nothing
                            // moves past it before the exit.
                            ErrorManager.LogLevel = logLevel;
                            i++;
                            loglevel_ok = true;
                        }
                    }

                    if (!loglevel_ok)
                    {
                        if (System.Windows.MessageBox.Show("The loglevel argument is not valid!", "Argument error", MessageBoxButton.OK) == MessageBoxResult.OK)
                            Environment.Exit(48);
                    }
                    continue;
                }

                if (e.Args[i] == "/forceBroadcastSettings")
                {
                    string forceBroadcastInformation = "";
                    try
                    {
                        if (e.Args.Length > i + 1)
                        {
                            forceBroadcastInformation = e.Args[i + 1];
                            i++;

                            // Expects resolution,bitrate,framerate; for "1280x720,1500,30" this
                            // gives width 1280, height 720, bitrate 1500 and frame rate 30.
                            string[] commaSeperatedInformation = forceBroadcastInformation.Split(new char[] { ',' });

                            if (commaSeperatedInformation.Length == 3)
                            {

                                // The resolution splits on either x or X, so "1280X720" parses the
                                // same as "1280x720".
                                string[] resolutionInformation = commaSeperatedInformation[0].Split(new char[] { 'x', 'X' });
                                if (resolutionInformation.Length == 2)
                                {
                                    forceBroadcastWidth = Convert.ToInt32(resolutionInformation[0]);
                                    forceBroadcastHeight = Convert.ToInt32(resolutionInformation[1]);

                                }
                                else
                                {
                                    throw new ArgumentException();
                                }
                                // Note the field order: index 2 is the frame rate and index 1 the
                                // bitrate.
                                forceBroadcastFrameRate = Convert.ToInt32(commaSeperatedInformation[2]);
                                forceBroadcastBitRate = Convert.ToInt32(commaSeperatedInformation[1]);

                                StandardDialogs.ShowInfo("The Force Broadcast Settings to be used are as follows:" +
                                 "\n\nResolution: " + commaSeperatedInformation[0] + "\nBitrate: " + commaSeperatedInformation[1] + "\nFrameRate: " + commaSeperatedInformation[2] +
                                 "\n\nPLEASE BE SURE THE DISPLAYED SETTINGS ARE CORRECTLY ENTERED AS THIS MAY CAUSE BROADCAST ISSUES. DO NOT MAKE CHANGES TO SETTINGS AFTER STARTUP.", "Force Broadcast Setting ");

                                // The flag is set only after every field parsed, so a failure part
                                // way leaves it false; any failure then exits the process anyway.
                                forceBroadcastSettings = true;
                            }
                            else
                            {
                                throw new ArgumentException();
                            }
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every parse failure, including a FormatException from Convert.ToInt32 on
                        // non-numeric text, lands here, shows the expected format and exits with
                        // code 999.
                        StandardDialogs.ShowError(
                            "An error occured with the Force Broadcast Settings Information you entered. Please check the information entered, use the example below as a guide."
                            + "\n\nError message: " + ex.Message
                            + "\n\nYou entered the following: "
                            + forceBroadcastInformation
                            + "\nShould look like the following: 1280x720,1500,30"
                            + "\nThis indicates resolution/bitrate/framerate.", "Fatal Error");

                        Environment.Exit(999);
                    }

                    continue;
                }

                if (e.Args[i] == "/forceCaptureSettings")
                {
                    string forceCaptureInformation = "";
                    try
                    {
                        if (e.Args.Length > i + 1)
                        {
                            forceCaptureInformation = e.Args[i + 1];
                            i++;

                            // Expects pixelformat,resolution,bitrate,framerate;
                            // "HDYC,1280x720,1500,30" gives format HDYC, 1280 by 720, bitrate 1500
                            // and frame rate 30.
                            string[] commaSeperatedInformation = forceCaptureInformation.Split(new char[] { ',' });

                            if (commaSeperatedInformation.Length == 4)
                            {

                                string[] resolutionInformation = commaSeperatedInformation[1].Split(new char[] { 'x', 'X' });
                                if (resolutionInformation.Length == 2)
                                {
                                    forceCaptureWidth = Convert.ToInt32(resolutionInformation[0]);
                                    forceCaptureHeight = Convert.ToInt32(resolutionInformation[1]);

                                }
                                else
                                {
                                    throw new ArgumentException();
                                }
                                forceCaptureBitRate = Convert.ToInt32(commaSeperatedInformation[2]);
                                forceCaptureFrameRate = Convert.ToInt32(commaSeperatedInformation[3]);

                                if (commaSeperatedInformation[0] != "" || commaSeperatedInformation[0] != null)
                                {
                                    // Format names must match one of these exactly, case included;
                                    // any other name throws, which the catch below turns into a
                                    // fatal exit.
                                    switch (commaSeperatedInformation[0])
                                    {
                                        case "YUV420P":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.I420;
                                            break;
                                        case "RGB24":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.RGB24;
                                            break;
                                        case "YUYV":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.YUYV;
                                            break;
                                        case "YUY2":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.YUY2;
                                            break;
                                        case "MJPG":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.MJPEG;
                                            break;
                                        case "UYVY":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.UYVY;
                                            break;
                                        case "HDYC":
                                            forceCapturePixFmt = (int)Broadcaster.VIDEO_CAPTURE_FORMAT.HDYC;
                                            break;
                                        default:
                                            throw new ArgumentException("PixFmt entered could not be found. Check your device configurations and enter valid settings to apply.");
                                    }
                                }


                                StandardDialogs.ShowInfo("The Force Capture Settings to be used are as follows:" +
                                 "\n\nCapture Pixel Format: " + commaSeperatedInformation[0] + "\nResolution: " + commaSeperatedInformation[1] + "\nBitrate: " + commaSeperatedInformation[2] + "\nFramerate: " + commaSeperatedInformation[3] +
                                 "\n\nPLEASE BE SURE THE DISPLAYED SETTINGS ARE CORRECTLY ENTERED AS THIS MAY CAUSE BROADCAST ISSUES. DO NOT MAKE CHANGES TO SETTINGS AFTER STARTUP.", "Force Broadcast Setting ");

                                forceCaptureSettings = true;

                            }
                            else
                            {
                                throw new ArgumentException();
                            }
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    catch (Exception ex)
                    {
                        StandardDialogs.ShowError(
                            "An error occured with the Force Capture Settings Information you entered. Please check the information entered, use the example below as a guide."
                            + "\n\nError message: " + ex.Message
                            + "\n\nYou entered the following: "
                            + forceCaptureInformation
                            + "\nShould look like the following: HDYC,1280x720,1500,30"
                            + "\nThis indicates capture pixel format/resolution/bitrate/framerate.", "Fatal Error");

                        Environment.Exit(999);
                    }

                    continue;
                }

                // Reached for unknown arguments and for values already consumed by a switch, so
                // the loop always makes progress.
                i++;
            }

            try
            {     
                // Create and show main window
                LoadSettings();
                // LoadSettings runs before the window is built so the window starts from the
                // stored settings.
                mainWindow = new MainWindow(this);
                UpdateMicrophoneInterface();
                mainWindow.Show();
                StartTimers();

                // Initialize master WebServices
                if (!WebServices.Initialize())
                {
                    StandardDialogs.ShowError("Master Webservices Initialization failed." + Environment.NewLine +
                        "The Performer App will now shut down!", "Master WebServices error");
                    Environment.Exit(11);
                }

                // Check version & Auto-update
                if(!CheckWebVersion(false, false)){
                    // A failed version check is retried once; only two failures in a row shut the
                    // app down with code 11.
                    if(!CheckWebVersion(false, false)){
                        StandardDialogs.ShowError("Application version check failed." + Environment.NewLine +
                        "The Performer App will now shut down!", "Update check error");
                        Environment.Exit(11);
                    }
                }

                // We need to set up the log-file prefix after setting the options.
                logHeader = "App: ";
                errHeader = "ERR " + logHeader;

                // Runs before Login so WebVersionApproved is settled before SetConfigPermissions
                // uses it for tip animations.
                CheckPCWebBrowserVersion();

                // Create broadcast manager
                broadcaster = new Broadcaster(this);

                // Log in performer to chat servers and FMS.
                Login();
            }
            catch (Exception ex)
            {
                // Any exception during startup or the whole login flow ends here and exits with
                // code 999 after showing the message, source and stack trace.
                StandardDialogs.ShowError("A fatal error occured and the Performer Application has to shut down." + "\n" +
                    "Please inform customer support about this error and try to describe what you did when it happened." + "\n" + "\n" +
                    "Error message: " + ex.Message + "\n" + "Error source: " + ex.Source + "\n" + "Stack trace: " + ex.StackTrace, "Fatal Error");
                Environment.Exit(999);
            }
        }

        private void CheckPCWebBrowserVersion()
        {
            try
            {
                // See what browser emulation is running
                string url = "";
                // Only major versions below 11 trigger the warning; at 11 or above nothing here
                // runs and WebVersionApproved is left as it was.
                int browser_version = BrowserEmulation.GetInternetExplorerMajorVersion();
                string os_version = CheckOSVersion();
                // If not 11 or better, have option to update.
                if (browser_version < 11)
                {
                    // The OS string is "Caption: Architecture: Build", so pieces[0] is the caption
                    // and pieces[1] the architecture; for example "Microsoft Windows 7
                    // Professional: 64-bit: 7601" picks the x64 installer.
                    string[] pieces = os_version.Split(new Char[] { ':' });

                    ErrorManager.LogError(ErrorManager.ERROR,
                        "Performer App v" + ChatUtil.AppVersion + ". Performer has version IE" + browser_version +
                        " installed. The performer was notified to update IE to atleast 11 or greater. OS info: " + os_version);
                    ErrorManager.LogError(ErrorManager.ERROR, "error_text=" + "browser version: " +
                        browser_version + ", os version: " + os_version);
                    Common.Util.ServerErrorReporter.ReportError(641, "error_text=" + "browser version: " +
                        browser_version + ", os version: " + os_version);

                    string message = "In order to have the best experience possible with the Performer App you should install Internet Explorer 11 or greater. If this is not installed the Performer App may not work as expected. Please Note: Once installed, a system restart will be required.\n";
                    if(pieces[0].Contains("7") && pieces[1].Contains("64") ){
                        url = ChatUtil.GetStudioHttpDomain() + "/broadcasters/software/PerformerApplication/IE11-Windows6.1-x64-en-us.exe";
                    }else if(pieces[0].Contains("7") && pieces[1].Contains("32")){
                        url = ChatUtil.GetStudioHttpDomain() + "/broadcasters/software/PerformerApplication/IE11-Windows6.1-x86-en-us.exe";
                    }else{
                        // Any OS other than a caption containing 7 with 32 or 64 in the
                        // architecture gets the general download page instead of a hosted
                        // installer.
                        url = "https://support.microsoft.com/en-us/help/17621/internet-explorer-downloads";
                    }
                    CustomMessageBox customMessageBox = new CustomMessageBox(
                        message,
                        " System Message",
                        "Click here to download and install latest Internet Explorer.",
                        url,
                        true);
                    DialogResult = customMessageBox.ShowDialog();

                    // Accepting opens the download and exits at once, since the browser install
                    // needs a restart; declining records WebVersionApproved as false and startup
                    // continues.
                    if (DialogResult == true)
                    {
                        WebVersionApproved = true;
                        Internet.OpenURL(url, true);
                        // All performers need to restart after installation, so close the app for them.
                        Environment.Exit(999);
                    }
                    else 
                    {
                        WebVersionApproved = false;
                    }
                }
            }
            catch
            {
            }
        }

        private string CheckOSVersion()
        {
            string os = "";
            // Queries WMI for the operating system; if several objects come back, the last one's
            // values win.
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("select * from Win32_OperatingSystem");

            // Each field is appended only when present, so a missing OSArchitecture shortens the
            // string and shifts later pieces in the caller's split.
            foreach (System.Management.ManagementObject osObject in searcher.Get())
            {
                //Get the Caption (Name) of the Operating System.
                if (osObject["Caption"] != null)
                    os = osObject["Caption"].ToString();

                //Get the OSArchitecture type installed on the Operating System.
                if (osObject["OSArchitecture"] != null)
                    os = os + ": " + osObject["OSArchitecture"].ToString();

                if (osObject["BuildNumber"] != null)
                    os = os + ": " + osObject["BuildNumber"].ToString();
            }

            return os;
        }

        public void Login()
        {
            // The steps move the state forward themselves; a step that fails returns without
            // changing it, so the same step, usually the login form, runs again.
            currentLoginState = LOGIN_STATE.LOGIN_1;

            while (currentLoginState != LOGIN_STATE.LOGIN_FINISHED)
            {
                switch (currentLoginState)
                {
                    case LOGIN_STATE.LOGIN_1:
                        LoginStep1();
                        break;

                    case LOGIN_STATE.LOGIN_2:
                        LoginStep2();
                        break;

                    case LOGIN_STATE.LOGIN_3:
                        LoginStep3();
                        break;
                }
            }

            // Runs only once the loop has reached LOGIN_FINISHED.
            LoginFinish();
        }

        /// <summary>
        /// conduct the speed test before the performer logs in
        /// only the first time around. Subsequent speed tests 
        /// will be run from inside of the "chat" frame 
        /// </summary>
        public void SpeedTestBeforeLogin()
        {
            // Called on the thread started in LoginStep1, so it needs the broadcaster that
            // OnStartup creates before Login.
            double first_test_upload_speed;
            double first_test_latency;

            bool speed_tested = broadcaster.DoPreBroadcastTasks(out first_test_upload_speed, out first_test_latency);

            if (speed_tested)
            {
                HasSpeedTestBeforeLogin = true;
                FirstSpeedTestLatency = first_test_latency;
                FirstSpeedTestUploadSpeed = first_test_upload_speed;
            }
            else
            {
                HasSpeedTestBeforeLogin = false;
            }

            // The handle is set whether or not the test succeeded, so anything waiting on it is
            // always released; HasSpeedTestBeforeLogin tells the waiter whether the figures are
            // valid.
            WaitHandleForSpeedTest.Set();
        }

        private void LoginFinish()
        {
            // Notes and quick messages are loaded only for the PERFORMER user type; other user
            // types skip them.
            if (performer.UserType == SysUser.USER_TYPE.PERFORMER)
            {
                LoadModelNotes();
                LoadQuickMessages();
                UpdateQuickMessages();
            }

            // Non-performer user types check alerts with id 0 instead of their own id.
            if (!CheckWebAlerts((performer.UserType == SysUser.USER_TYPE.PERFORMER)? performer.Id : 0))
            {
                StandardDialogs.ShowError("Failed to check for application alerts.", "Alert check error");
            }

            if (performer.UserType == SysUser.USER_TYPE.PERFORMER && config.askForEmail)
            {
                EmailForm emailForm = new EmailForm(performer.Id, performer.WebserviceKey);
                emailForm.ShowDialog();
            }

            mainWindow.ClearMessages();
            mainWindow.Refresh();

            // Video and the customer video table are set up only after a successful login;
            // otherwise the window is only cleared and refreshed.
            if (loginSuccessful == true)
            {
                ShowActionMessage("Login successful. You must now press the Start Chat button to start a chat session.");

                // Make sure settings are loaded to camera.
                LoadSettings();

                // FMLE takes precedence over the external source; when neither is in use, the
                // preview image is left unchanged.
                if (useFMLE)
                {
                    Uri uri = new Uri("Resources/LANDAVIKImageFMLE.png", UriKind.Relative);
                    ImageSource imgSource = new System.Windows.Media.Imaging.BitmapImage(uri);
                    mainWindow.PreviewImage.Source = imgSource;
                    mainWindow.Refresh();
                }
                else if (useExternal)
                {
                    Uri uri = new Uri("Resources/LANDAVIKImageExternal.png", UriKind.Relative);
                    ImageSource imgSource = new System.Windows.Media.Imaging.BitmapImage(uri);
                    mainWindow.PreviewImage.Source = imgSource;
                    mainWindow.Refresh();
                }

                StartVideo();

                // The table is replaced, not cleared, so any earlier entries are dropped on each
                // successful login.
                custVideoTable = new Hashtable();
            }
        }

        private void LoginStep1()
        {
            LoginForm1 loginForm1;

            loginForm1 = new LoginForm1();

            // A username from the command line or a failed earlier attempt is prefilled, and focus
            // moves to the password box.
            if (Username != null)
            {
                loginForm1.UsernameText.Text = Username;
                loginForm1.PasswordText.Focus();
            }

            if (Password != null)
            {
                loginForm1.PasswordText.Password = Password;
            }

            DialogResult = loginForm1.ShowDialog();

            // Cancelling asks for confirmation; OK ends the process here, as Shutdown only queues
            // the exit, and Cancel returns without advancing the state.
            if (DialogResult != true)
            {
                string msg = "Are you sure you want to cancel login?\n This will shut down the application!";
                string cap = "Login Confirmation";
                MessageBoxButton buttons = MessageBoxButton.OKCancel;
                MessageBoxImage icon = MessageBoxImage.Question;
                if (System.Windows.MessageBox.Show(msg, cap, buttons, icon) == MessageBoxResult.OK)
                {
                    mainWindow.normalExit = false;
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                }

                return;
            }

            MessageForm messageForm = new MessageForm("Processing Login", "Please wait while your login information is being processed.");
            messageForm.Show();
            messageForm.Refresh();

            string userName = loginForm1.Username;
            string password = loginForm1.Password;

            // Start logging after receiving the username from the login dialog
            StartLogManager();

            // Get the static login manager. Should have info loaded by web services chatmanager initial step.
            bool success;
            List<ChatManager> chatManagers;

            // Both chat manager failures close the progress form and return without advancing, so
            // the login form is shown again.
            success = ChatManager.GetChatManagers(0, out chatManagers);
            if (!success)
            {
                messageForm.Close();
                StandardDialogs.ShowError("Couldn't retrieve list of active Chat Managers", "Error");
                return;
            }
            ChatManager chatManager;
            success = ChatManager.FindActiveChatManager(chatManagers, out chatManager);
            if (!success)
            {
                ServerErrorReporter.ReportError(624, "model_id=0&error_text=" + HttpUtility.UrlEncode("No Chat Manager's available to use for authentication."));
                messageForm.Close();
                StandardDialogs.ShowError("There are currently NO active and running Chat Managers to log into.", "Error");
                return;
            }

            // A null performer means authentication failed; the entered name is kept in Username
            // so the next login form is prefilled with it.
            performer = chatManager.AuthenticatePerformer(userName, password);
            if (performer == null)
            {
                Username = userName;
                messageForm.Close();
                StandardDialogs.ShowError(chatManager.ErrorMessage, "Login failure");

                // Report error to server-logging
                ServerErrorReporter.ReportError(604, "server=" + chatManager.PublicName + "&error_text=" + HttpUtility.UrlEncode(chatManager.ErrorMessage));
                return;
            }

            messageForm.Close();

            // Get the performers configuration info.

            if (!GetWebAppConfigInfo(performer.Id, out config))
            {

                StandardDialogs.ShowError("Application config failed." + Environment.NewLine +
                    "The Performer App will now shut down!", "Config error");
                Environment.Exit(21);
            }

            // Set permissions
            SetConfigPermissions();

            // Changes source for the chat window but does not refresh it.
            mainWindow.SetSourceUrl(ConfigInfo.htmlChatUrl);
            
            // Changes source for contest window but does not refresh it. Only if a url is given. 
            if (config.contestUrl != null && config.contestUrl != "")
            {
                mainWindow.SetContestSourceUrl(config.contestUrl);
            }
            
            // Start speedtest in background
            ThreadStart thrSpeedTest = delegate () {
                // The thread is not marked as background, so by the .NET default it keeps the
                // process alive until the test returns.
                SpeedTestBeforeLogin();
            };
            Thread speedTestThread = new Thread(thrSpeedTest);
            speedTestThread.Start();

            // The speed test isn't awaited here; the state moves to step two while it runs, and
            // its result is signalled through WaitHandleForSpeedTest.
            currentLoginState = LOGIN_STATE.LOGIN_2;
        }

        private void StartLogManager()
        {
            // The log folder lives under the user's roaming application data and is created on
            // first use.
            userAppDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ValroTor";
            if (!Directory.Exists(userAppDir))
                Directory.CreateDirectory(userAppDir);

            // Create log files
            if (ErrorManager.LogLevel > 0)
            {
                string logFileName;

                // Multiple-log mode writes one file per day, with month and day padded to two
                // digits, so month 3 and day 5 become "03" and "05".
                if (useMultipleLogs)
                {
                    System.DateTime dt = System.DateTime.Today;
                    logFileName = "Log" + dt.Year + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00") + ".txt";
                }
                else
                {
                    logFileName = "PALog.txt";
                    // In single-file mode PALog.txt is deleted first, so each run starts a fresh
                    // log.
                    ErrorManager.DeleteLogFile(logFileName, UserAppDir);
                }

                try
                {
                    if (!ErrorManager.AddLogFile(logFileName, UserAppDir))
                    {
                        StandardDialogs.ShowError("Could not create log file " + logFileName + "." + Environment.NewLine +
                            "Do you have write permission to directory " + UserAppDir + "?", "Error creating log file");
                    }
                }
                catch (System.Security.SecurityException ex)
                {
                    StandardDialogs.ShowError("No permission were given to access some needed files or functions. Are you running the application from a network drive? If so, please install it on a local harddrive." +
                    Environment.NewLine + "Error message: " + ex.Message + Environment.NewLine + Environment.NewLine + "The program will now shut down.", "Security Exception");
                    // A security exception, for example from running off a network drive, shuts
                    // the app down with code 15 after the message.
                    Environment.Exit(15);
                }
            }
        }

        private void SetConfigPermissions()
        {
            permissionBlockGuestChat = config.permissionBlockChat;
            permissionBlockBasicChat = config.permissionBlockBasicChat;
            permissionVideoExternal = config.permissionVideoExternal;
            // Set through the property rather than the field so its change notification fires.
            AllowFeelApp = config.allowFeelApp;
            AllowRewards = config.allowRewards;
            AllowReferred = config.allowReferred;

            // Tip Animation will be allowed if the configuration value is true and WebVersionApproved = true, 
            // otherwise it is blocked.
            this.allowTipAnimation = config.allowTipAnimationsNew && WebVersionApproved;

        }

    }
}
