/*
 * Runs the later login steps, sets up the broadcaster for one of three capture modes, connects the
 * FMLE and external modes, writes the FMLE profile, restarts broadcasts and logs out. These
 * methods share App fields: performer, currentLoginState, broadcaster, the App-level config and
 * the capture sizes. InitializeBroadcaster creates a new broadcaster, and the toggle, restart and
 * logout methods expect it to exist. InitializeBroadcaster and ShowExternalDialog re-invoke
 * themselves on the dispatcher thread, and RestartBroadcast and Logout run their UI work through
 * Dispatcher.Invoke. GetFMLEParams builds rtmp and stream strings in the form CreateFMLESettings
 * writes into the profile.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common.Util;
using Common.XML;
using Common.Chat;
using System.Windows.Threading;
using Performer_Application_v5.x.Properties;
using System.Windows.Markup;
using System.Xml;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Main container for the Performer Application
    /// </summary>
    public partial class App : Application, System.ComponentModel.INotifyPropertyChanged
    {

        #region Special Login Steps ( 2 and3 )

        /// <summary>
        /// Verifies the logon agreements, then shows each one for acceptance. Every failure except
        /// a short agreement count sets LOGIN_1 and calls LoginStep1 again; a short count sets
        /// LOGIN_1 and returns without reopening step 1. Accepting every agreement leaves the state
        /// at LOGIN_3.
        /// </summary>
        private void LoginStep2()
        {
            // Shown modeless and refreshed so the wait message paints before the blocking
            // web-service calls below.
            MessageForm mf = new MessageForm("Retrieving data", "Please wait while getting the performer terms and conditions.");
            mf.Show();
            mf.Refresh();

            System.Collections.ArrayList agreements = new System.Collections.ArrayList();
            string errorMessage = "";
            string errorDetail = "";
            bool gotAgreements = false;

            // Get logon agreements

            bool VerifyAgreements = Common.Chat.WebServices.VerifyWebLogonAgreements(performer.Id, performer.WebserviceKey, out errorMessage, out errorDetail);
            if (VerifyAgreements)
            {
                // Fetched only after a successful verification. Otherwise gotAgreements stays
                // false, but that case is taken by the VerifyAgreements branch first.
                gotAgreements = Common.Chat.WebServices.GetWebLogOnAgreementXML(performer.Id, performer.WebserviceKey, out agreements);
            }

            mf.Close();

            if (VerifyAgreements == false)
            {
                // With no detail a plain error is shown; with one, CustomMessageBox gets the
                // detail along with the accept prompt text.
                if (errorDetail == null || errorDetail == "")
                {
                    StandardDialogs.ShowError(errorMessage, "Error");
                }
                else
                {
                    CustomMessageBox.DisplayError(errorMessage, "Error", "Click here to accept the agreement.", errorDetail);
                }
                // If VerifyWebLogonAgreements fails then go back to step 1
                currentLoginState = LOGIN_STATE.LOGIN_1;
                LoginStep1();
            }
            else
            {
                if (gotAgreements == false)
                {
                    StandardDialogs.ShowError("Couldn't retrieve logon agreements.", "Error");
                    currentLoginState = LOGIN_STATE.LOGIN_1;
                    LoginStep1();
                    return;
                }

                // Fewer agreements than performers is refused. For example, NumPerformers 2 with
                // one agreement received shows this error, sets LOGIN_1 and returns without
                // calling LoginStep1.
                if (agreements.Count < performer.NumPerformers)
                {
                    StandardDialogs.ShowError("The number of logon agreements received was less than the number of performers associated with this account.", "Error");
                    currentLoginState = LOGIN_STATE.LOGIN_1;
                    return;
                }
                for (int i = 0; i < agreements.Count; i++)
                {
                    // One dialog per agreement, told the total and its 1-based position, so the
                    // second of three shows as 2 of 3.
                    LoginForm2 agreeForm = new LoginForm2(performer.WebserviceKey);
                    agreeForm.LogonInfo = (Common.Chat.SysPerformer.LogOnAgreement)agreements[i];
                    // The dialog gives true, false or null, each handled below; the result is kept
                    // in App's DialogResult.
                    DialogResult = agreeForm.ShowDialog(agreements.Count, i + 1);

                    if (DialogResult == true)
                    {
                        if (currentLoginState != LOGIN_STATE.LOGIN_3)
                           currentLoginState = LOGIN_STATE.LOGIN_3;
                    }
                    else if (DialogResult == false)
                    {
                        string message = "Are you sure you want to cancel login?\nThis will cancel your login authentication! \nThis will also force you to login again!";
                        string header = "Decline User Agreement";
                        MessageBoxButton button = MessageBoxButton.OKCancel;
                        MessageBoxImage icon = MessageBoxImage.Question;

                        // OK goes back to step 1, and Cancel leaves the state as it was. Either
                        // way the loop stops, so later agreements are not shown.
                        if (MessageBox.Show(message, header, button, icon) == MessageBoxResult.OK)
                        {
                            currentLoginState = LOGIN_STATE.LOGIN_1;
                            LoginStep1();
                        }
                        break;
                    }
                    else
                    {
                        // No answer given: show the same agreement again
                        currentLoginState = LOGIN_STATE.LOGIN_3;
                        // Cancels the loop's increment so the same agreement is shown again; a
                        // dialog that keeps returning null keeps this loop going.
                        i--;
                    }
                }
            }
        }


        /// <summary>
        /// Loads the login types, lets the performer pick one and finishes login. A failed load
        /// sets LOGIN_2 and returns without running another step. Cancelling and confirming goes
        /// back to step 1; cancelling the confirmation returns with the state unchanged.
        /// </summary>
        private void LoginStep3()
        {
            // Get list of login type ids and names.
            ArrayList loginTypes;
            MessageForm mf = new MessageForm("Retrieving data", "Please wait while getting the performer login types.");
            mf.Show();
            mf.Refresh();
            if (!Common.Chat.WebServices.GetWebLoginTypes(performer.Id, performer.WebserviceKey, out loginTypes))
            {
                mf.Close();
                StandardDialogs.ShowError("Couldn't retrieve list of performer login types.", "Error");
                currentLoginState = LOGIN_STATE.LOGIN_2;
                return;
            }
            // Show login type selection form.
            LoginForm3 loginTypeForm = new LoginForm3(loginTypes, Settings.Default.LoginTypeId);
            // Closed only after the selection form has been built from the loaded list.
            mf.Close();
            DialogResult = loginTypeForm.ShowDialog();
            // Any result other than true counts as a cancel, including closing the window.
            if (DialogResult != true)
            {
                string message = "Are you sure you want to cancel login?\nThis will cancel your login authentication! \nThis will also force you to login again!";
                string header = "Cancel Rate Selection";
                MessageBoxButton button = MessageBoxButton.OKCancel;
                MessageBoxImage icon = MessageBoxImage.Question;

                if (MessageBox.Show(message, header, button, icon) == MessageBoxResult.OK)
                {
                    currentLoginState = LOGIN_STATE.LOGIN_1;
                    LoginStep1();
                }
                return;
            }
            currentLoginTypeInfo = loginTypeForm.SelectedLoginType;
            // The saved id is what LoginForm3 gets as its preselection at the next login.
            Settings.Default.LoginTypeId = currentLoginTypeInfo.id;
            Settings.Default.Save();
            // This is done because of a severe UI issue in chatwindow
            // displaying the camshow app version
            mainWindow.Refresh();

            // State, log line and loginSuccessful are set only on this path. Level 3 is written at
            // the default log level.
            currentLoginState = LOGIN_STATE.LOGIN_FINISHED;
            ErrorManager.LogMessage(3, "User " + performer.Name + " (" + performer.Id + ") has logged in.");
            loginSuccessful = true;
        }

        #endregion


        #region Initialize Broadcasting and Starting it

        /// <summary>
        /// When called from another thread, re-invokes itself synchronously on the dispatcher
        /// thread and returns, so the body runs on the UI thread while the caller waits.
        /// </summary>
        public void InitializeBroadcaster()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new InitializeBroadcasterDelegate(InitializeBroadcaster));
                return;
            }

            // Default capture size is 1280x720. ForceCaptureSettings replaces the size and pixel
            // format and also overwrites VideoBitrate, read into config.bitrate below, and
            // frameRate.
            int captureWidth = 1280;
            int captureHeight = 720;
            int pixFmt = 5;
            
            if (ForceCaptureSettings)
            {
                pixFmt = forceCapturePixFmt;
                captureWidth = forceCaptureWidth;
                captureHeight = forceCaptureHeight;
                VideoBitrate = forceCaptureBitRate;
                frameRate = forceCaptureFrameRate;
            }

            // Every call builds a new Broadcaster in place of the previous one; RestartBroadcast
            // relies on this to get a fresh instance.
            broadcaster = new Broadcaster(this);


            // Declared without new, so Configuration is a struct and C# requires every field to be
            // assigned before config is passed to Initialize; a field added to Configuration needs
            // a line here. This local hides the App field of the same name, which is why
            // this.config is used further down.
            Broadcaster.Configuration config;

            // the following settings are currently only used with ffmpeg:
            config.outWidth = 1280;
            // The output stays 1280x720, while the input takes the capture size chosen above.
            config.outHeight = 720;
            config.inWidth = captureWidth;
            config.inHeight = captureHeight;
            config.pixFmt = pixFmt;
            config.fps = FrameRate;
            config.gop = 2;
            config.keyIntMin = 2f;
            config.bFrameMult = 1f;
            config.bFrameAdd = 16;
            config.scThreshold = 0;
            config.bitrate = VideoBitrate;
            config.maxRate = 1;
            config.rcBufferSize = 1f;

            // the following settings are used with both ffmpeg or fmle:
            config.profile = "main";
            config.level = "3.1";
            config.deblock = "3:3";
            config.partitions = "none";
            config.weightp = "";
            config.preset = "superfast";
            config.tune = "zerolatency";
            config.meMethod = "";
            config.weightb = "";
            config.threads = "";
            config.mbTree = "1";
            config.rcLookahead = "15";
            config.sliceMaxSize = "";
            config.aqMode = "variance";
            config.aqStrength = ".2";
            config.directPred = "";
            config.subMe = -1;
            config.refs = 3;
            config.loopFilter = true;
            config.deinterlace = false;
            config.slicedThreads = false;
            config.intraRefresh = false;
            config.cabac = true;
            config.closedGOP = true;
            config.sampleRate = 44100;
            config.audioBitrate = AudioBitrate;
            config.channels = Channels;
            config.url = "";
            config.buffer = "";

            Boolean ffmpegSuccess = false;
            string result = "";


            if (ShowDebugInfo)
            {
                WriteChatDebug("InitializeBroadcaster() -  Sample Rate: " + config.sampleRate + " Audio Bitrate: " + config.audioBitrate + " Channels: " + config.channels);
            }

            // Refresh the application in case the performer skipped the configuration page
            if (!IsOnChat)
            {
                // Only when not on chat: reloads the web app config, and an empty quality-level
                // list keeps the current levels.
                ErrorManager.LogMessage(3, "InitializeBroadcaster() -- App is not in a chatting state. Refreshing application configurations.");
                WebAppConfig webConfig;
                GetWebAppConfigInfo(performer.Id, out webConfig);
                if (webConfig.videoQualityLevels.Count > 0)
                {
                    this.config.videoQualityLevels = webConfig.videoQualityLevels;
                }
           }
            
            // Only the first set flag of UseFFMPEG, UseFMLE and UseExternal runs its branch. With
            // none set, nothing starts and IsCapturing keeps its value.
            if (UseFFMPEG)
            {
                // Order: Initialize, SetupCapture, Start, StartBroadcast when on chat,
                // StartCapture, then StartPreview. A failing step shows an error and returns
                // before IsCapturing is set.
                ffmpegSuccess = broadcaster.Initialize(videoDevice, audioDevice, config);

                if (ffmpegSuccess)
                {
                    ffmpegSuccess = broadcaster.SetupCapture(ref result, true);

                    if (!ffmpegSuccess)
                    {
                        StandardDialogs.ShowError(result + "\nAre you using your selected audio or video device in another running application? If so, be sure to exit the other application and then restart the Performer App.\nOtherwise, go to Setup-->Configure Broadcast Settings to select another audio or video device.", "Capture Setup Failed");
                        return;
                    }

                    // When not on chat, only capture and preview are started here.
                    broadcaster.Start(true);
                    if (IsOnChat)
                    {
                        Console.WriteLine("Broadcasting has been called from Initialized!");
                        //Turn ON ffmpeg BROADCAST IF performer IsOnChat
                        if (!(ffmpegSuccess = broadcaster.StartBroadcast()))
                        {
                            StandardDialogs.ShowError("Unable to start Broadcast, Shutdown and Restart the Performer Application.", "Error");
                            // Reports code 704 with the model id, the URL-encoded error text and
                            // the egress server; ReportError adds the rest of the query and sends
                            // it in the background.
                            ServerErrorReporter.ReportError(704, "IsOnChat settings change request made, model_id=" + performer.Id + "&error_text=" + HttpUtility.UrlEncode(broadcaster.ErrorMessage) + " &server=" + broadcaster.EgressServerHostname);
                            return;
                        }
                    }

                    ffmpegSuccess = broadcaster.StartCapture(ref result);
                    if (!ffmpegSuccess)
                    {
                        StandardDialogs.ShowError("Couldn't Start Capture, " + result, "Error");
                        return;
                    }
                }
                else
                {
                    StandardDialogs.ShowError("Couldn't Initialize broadcaster , Video and Audio capture not successful", "Error");
                    return;
                }

                ffmpegSuccess = broadcaster.StartPreview();
                IsCapturing = true;
            }//If using FFMpeg.
            
            else if (UseFMLE)
            {

                // Builds a comma-terminated list of distinct capture sizes, so modes 640x480,
                // 640x480 and 1280x720 give "640x480,1280x720,". Any exception is swallowed, and
                // allResolutions keeps its earlier value.
                ArrayList videoCapabilities = new ArrayList();
                try
                {

                    bool gotCapabilities = Broadcaster.RetrieveVideoCapabilities(videoDevice, out videoCapabilities);
                    ArrayList allDeviceResolutions = new ArrayList();
                    if (gotCapabilities)
                    {
                        foreach (Broadcaster.VideoConfiguration videoConfig in videoCapabilities)
                        {
                            string newRes = string.Format("{0}x{1}", videoConfig.width, videoConfig.height);
                            Boolean resAlreadyExists = false;
                            foreach (string deviceRes in allDeviceResolutions)
                            {
                                if (deviceRes.CompareTo(newRes) == 0)
                                {
                                    resAlreadyExists = true;
                                    break;
                                }
                            }
                            if (resAlreadyExists == false)
                            {
                                allDeviceResolutions.Add(newRes);
                            }
                        }

                        string deviceResolutions = "";
                        foreach (string deviceRes in allDeviceResolutions)
                        {
                            deviceResolutions = deviceResolutions + deviceRes + ",";
                        }
                        allResolutions = deviceResolutions;
                    }
                }
                catch
                {
                }

                // Only devices exposing IAMStreamConfig are tested. The capture size TestSettings
                // chose is used, or 640x480 if the test fails. Other devices leave
                // fmleCaptureWidth and fmleCaptureHeight as they were.
                if (Broadcaster.HasIAMStreamConfig(videoDevice))
                {
                    Broadcaster.AVSettings avSettings = new Broadcaster.AVSettings();
                    avSettings.aspectRatio = AspectRatio;
                    // Fixed test values: 32000 audio bitrate, 2 channels, 30 fps and capture
                    // format NONE.
                    avSettings.audioBitrate = 32000;
                    avSettings.audioDeviceName = AudioDevice.Name;
                    avSettings.autoConfig = AutoConfig;
                    avSettings.bitrate = VideoBitrate;
                    avSettings.captureInterval = -1;
                    avSettings.channels = 2;
                    avSettings.format = Broadcaster.VIDEO_CAPTURE_FORMAT.NONE;
                    avSettings.outputFPS = 30;

                    // test settings for default... use 4:3 format...
                    avSettings.outputResolution = (aspectRatio == "standard") ? Broadcaster.RESOLUTION.FULL : Broadcaster.RESOLUTION.WIDESCREEN;
                    avSettings.streamConfigAvailable = true;
                    avSettings.useFFMPEG = false;
                    avSettings.useFMLE = false;
                    avSettings.videoDeviceName = VideoDevice.Name;

                    if (Broadcaster.TestSettings(videoDevice, videoCapabilities, ref avSettings))
                    {
                        fmleCaptureWidth = avSettings.videoCaptureWidth;
                        fmleCaptureHeight = avSettings.videoCaptureHeight;
                    }
                    else
                    {
                        fmleCaptureWidth = 640;
                        fmleCaptureHeight = 480;
                    }
                }
                // Set for every device, whether or not the size test ran.
                IsCapturing = true;

            }
            else if (UseExternal)
            {
                // Same steps as the FMLE branch, but the chosen size goes to externalCaptureWidth
                // and externalCaptureHeight.
                ArrayList videoCapabilities = new ArrayList();
                try
                {

                    bool gotCapabilities = Broadcaster.RetrieveVideoCapabilities(videoDevice, out videoCapabilities);
                    ArrayList allDeviceResolutions = new ArrayList();
                    if (gotCapabilities)
                    {
                        foreach (Broadcaster.VideoConfiguration videoConfig in videoCapabilities)
                        {
                            string newRes = string.Format("{0}x{1}", videoConfig.width, videoConfig.height);
                            Boolean resAlreadyExists = false;
                            foreach (string deviceRes in allDeviceResolutions)
                            {
                                if (deviceRes.CompareTo(newRes) == 0)
                                {
                                    resAlreadyExists = true;
                                    break;
                                }
                            }
                            if (resAlreadyExists == false)
                            {
                                allDeviceResolutions.Add(newRes);
                            }
                        }

                        string deviceResolutions = "";
                        foreach (string deviceRes in allDeviceResolutions)
                        {
                            deviceResolutions = deviceResolutions + deviceRes + ",";
                        }
                        allResolutions = deviceResolutions;
                    }
                }
                catch
                {
                }

                if (Broadcaster.HasIAMStreamConfig(videoDevice))
                {
                    Broadcaster.AVSettings avSettings = new Broadcaster.AVSettings();
                    avSettings.aspectRatio = AspectRatio;
                    avSettings.audioBitrate = 32000;
                    avSettings.audioDeviceName = AudioDevice.Name;
                    avSettings.autoConfig = AutoConfig;
                    avSettings.bitrate = VideoBitrate;
                    avSettings.captureInterval = -1;
                    avSettings.channels = 2;
                    avSettings.format = Broadcaster.VIDEO_CAPTURE_FORMAT.NONE;
                    avSettings.outputFPS = 30;
                    // An aspectRatio of "standard" selects FULL, and any other value selects
                    // WIDESCREEN.
                    avSettings.outputResolution = (aspectRatio == "standard") ? Broadcaster.RESOLUTION.FULL : Broadcaster.RESOLUTION.WIDESCREEN;
                    avSettings.streamConfigAvailable = true;
                    avSettings.useFFMPEG = false;
                    avSettings.useFMLE = false;
                    avSettings.videoDeviceName = VideoDevice.Name;

                    if (Broadcaster.TestSettings(videoDevice, videoCapabilities, ref avSettings))
                    {
                        externalCaptureWidth = avSettings.videoCaptureWidth;
                        externalCaptureHeight = avSettings.videoCaptureHeight;
                    }
                    else
                    {
                        externalCaptureWidth = 640;
                        externalCaptureHeight = 480;
                    }
                }
                IsCapturing = true;
            }
        }

        #endregion

        #region Actions for FMLE and External

        /// <summary>
        /// Measures the link and derives a capped upload figure. If both the pre-broadcast tasks
        /// and the video-manager lookup succeed, it starts the FMLE broadcast with that figure. The
        /// wait form stays open through the measurement and the lookup.
        /// </summary>
        public void ToggleBroadcastFMLE()
        {
            bool ok = false;
            MessageForm mf = new MessageForm("Broadcasting", "Determining best available video server and connecting to it.");
            mf.Show();
            mf.Refresh();
            double uploadSpeed;
            double connectSpeedAvg;
            // The speeds are used below even if the tasks failed, but nothing starts unless ok
            // stays true.
            ok = broadcaster.DoPreBroadcastTasks(out uploadSpeed, out connectSpeedAvg);

            // A measurement of -1 is replaced by 800, which makes the latency figure 64 / 0.8 * 8
            // = 640.
            if (connectSpeedAvg == -1)
            {
                connectSpeedAvg = 800.0;
            }
            // Takes 75% of the smaller of the latency figure and the measured upload speed. A
            // connectSpeedAvg of 800 and an upload speed of 1000 give min(640, 1000) * 0.75 = 480.
            // A connectSpeedAvg of 0 makes the latency figure infinite in double arithmetic, so
            // the upload speed is used.
            double modifiedUploadSpeedFromLatency = ((64 / (connectSpeedAvg / 1000.0)) * 8);
            double modifiedUploadSpeed = 0.0;

            if (modifiedUploadSpeedFromLatency < uploadSpeed)
            {
                modifiedUploadSpeed = modifiedUploadSpeedFromLatency * 0.75;
            }
            else
            {
                modifiedUploadSpeed = uploadSpeed * 0.75;
            }

            // The video-manager lookup runs only after the pre-broadcast tasks succeed, and the
            // server start only after both.
            if (ok)
            {
                // if primary access FMS server is ok, use it to create a private video manager.
                ok = broadcaster.GetNextVideoManager(true);
            }
            mf.Close();
            if (ok)
            {
                ok = broadcaster.TryStartFmsServerFMLE(modifiedUploadSpeed, false);
            }
    }

    /// <summary>
    /// Same measurement and 75% rule as ToggleBroadcastFMLE, ending in TryStartFmsServerExternal
    /// instead.
    /// </summary>
    public void ToggleBroadcastExternal()
    {
        bool ok = false;
        MessageForm mf = new MessageForm("Broadcasting", "Determining best available video server and connecting to it.");
        mf.Show();
        mf.Refresh();
        double uploadSpeed;
        double connectSpeedAvg;
        ok = broadcaster.DoPreBroadcastTasks(out uploadSpeed, out connectSpeedAvg);

        if (connectSpeedAvg == -1)
        {
            connectSpeedAvg = 800.0;
        }
        double modifiedUploadSpeedFromLatency = ((64 / (connectSpeedAvg / 1000.0)) * 8);
        double modifiedUploadSpeed = 0.0;

        if (modifiedUploadSpeedFromLatency < uploadSpeed)
        {
            modifiedUploadSpeed = modifiedUploadSpeedFromLatency * 0.75;
        }
        else
        {
            modifiedUploadSpeed = uploadSpeed * 0.75;
        }

        if (ok)
        {
            // if primary access FMS server is ok, use it to create a private video manager.
            ok = broadcaster.GetNextVideoManager(true);
        }
        mf.Close();
        if (ok)
        {
            ok = broadcaster.TryStartFmsServerExternal(modifiedUploadSpeed, false);
        }
    }

    #region FMLE SETTINGS
    /// <summary>
    /// Same path CreateFMLESettings writes: fmle.xml in a CompanyName folder under the roaming
    /// application-data folder.
    /// </summary>
    public string GetFMLEConfigPath()
    {
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + CompanyName;
        return Path.Combine(folderPath, "fmle.xml");
    }
    public void GetFMLEParams(Common.Chat.FMS fms, out string rtmp, out string stream)
    {
        // broadcast_key is the lower-case hex MD5 of the performer id, the server's public name
        // and a fixed string. stream_name is the id, a dash, the public name and ".f4v".
        string sendString = "model_id=" + performer.Id + "&client_type=broadcaster" + "&broadcast_key=" + Crypt.ByteArrayToHexString(Crypt.MD5hash(performer.Id + fms.PublicName + "BROADCAST_KEY_SALT_PLACEHOLDER")) + "&stream_name=" + performer.Id + "-" + fms.PublicName + ".f4v";
        byte[] newBytes = new byte[sendString.Length];

        // Each char is cast to one byte, keeping its low 8 bits, so the Base64 params hold the
        // query text exactly only while every char is below 256.
        for (int i = 0; i < sendString.Length; i++)
            newBytes[i] = (byte)sendString[i];

        // Transcoding is used only when a transcode server is set and allowed. The field is then
        // overwritten with fms.PublicName, so both URLs use the same host and differ only in the
        // liveTranscoder application and the repeated stream path. With a non-empty public name,
        // later calls stay on this branch while allowTranscode is true. Performer 42 on public
        // name fms1 gets stream mp4:42-fms1.f4v in both branches.
        if (config.transcodeServer != "" && config.allowTranscode)
        {
            config.transcodeServer = fms.PublicName;
            rtmp = "rtmp://" + config.transcodeServer + "/liveTranscoder/" + performer.Id + "-" + fms.PublicName + ".f4v/" + performer.Id + "-" + fms.PublicName + ".f4v?params=" + Convert.ToBase64String(newBytes);
            stream = "mp4:" + performer.Id + "-" + fms.PublicName + ".f4v";
        }
        else
        {
            rtmp = "rtmp://" + fms.PublicName + "/live/" + performer.Id + "-" + fms.PublicName + ".f4v?params=" + Convert.ToBase64String(newBytes);
            stream = "mp4:" + performer.Id + "-" + fms.PublicName + ".f4v";
        }
    }


    /// <summary>
    /// Picks a data rate from the upload figure and loads the fmleXml template. It writes the
    /// device names, size, deinterlace setting, data rate, output size and rtmp target into the
    /// template, then saves it over the old fmle.xml. Any exception returns false, and by then the
    /// old file may already be deleted.
    /// </summary>
    public bool CreateFMLESettings(double modifiedUploadSpeed, string rtmp, string stream)
    {
        double dataRate = 0;
        // Steps of 100: below 200 gives 50, each higher band gives its lower bound minus 100, and
        // 900 or more gives 800. For example, 480 gives 300 and 150 gives 50.
        if (modifiedUploadSpeed < 200)
        {
            dataRate = 50;
        }
        else if (modifiedUploadSpeed < 300)
        {
            dataRate = 100;
        }
        else if (modifiedUploadSpeed < 400)
        {
            dataRate = 200;
        }
        else if (modifiedUploadSpeed < 500)
        {
            dataRate = 300;
        }
        else if (modifiedUploadSpeed < 600)
        {
            dataRate = 400;
        }
        else if (modifiedUploadSpeed < 700)
        {
            dataRate = 500;
        }
        else if (modifiedUploadSpeed < 800)
        {
            dataRate = 600;
        }
        else if (modifiedUploadSpeed < 900)
        {
            dataRate = 700;
        }
        else
        {
            dataRate = 800;
        }

        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + CompanyName;
        string filePath = Path.Combine(folderPath, "fmle.xml");

        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            // The profile comes from the fmleXml text, not from the file just deleted.
            XmlDocument xDoc = XmlHandler.ReadText(fmleXml);
            // A missing child node skips its edit and leaves the template's value.
            XmlNode flMediaEnc = xDoc.SelectSingleNode("flashmedialiveencoder_profile");
            if (flMediaEnc != null)
            {
                // Find capture node first
                XmlNode capture = flMediaEnc.SelectSingleNode("capture");
                if (capture != null)
                {
                    XmlNode videoNode = capture.SelectSingleNode("video");
                    if (videoNode != null)
                    {
                        XmlNode deviceNode = videoNode.SelectSingleNode("device");
                        XmlNode frameRateNode = videoNode.SelectSingleNode("frame_rate");
                        if (deviceNode != null)
                        {
                            // FirstChild.Value needs the element to have a text child; an empty
                            // element throws here, and the method returns false.
                            deviceNode.FirstChild.Value = videoDevice.Name;
                        }
                        if (frameRateNode != null)
                        {
                            frameRateNode.FirstChild.Value = "30.00";
                        }

                        XmlNode sizeNode = videoNode.SelectSingleNode("size");
                        if (sizeNode != null)
                        {
                            XmlNode widthNode = sizeNode.SelectSingleNode("width");
                            XmlNode heightNode = sizeNode.SelectSingleNode("height");

                            // Widescreen choice: an exact 640x360 mode sets only the height to 360
                            // and keeps the template width. Otherwise the widest mode whose ratio
                            // is exactly 16:9 sets both, so 1280x720 and 1920x1080 give 1920x1080.
                            // With neither, autoChooseWidescreen is switched off on the shared
                            // config, so the 4:3 branches below run now and on later calls.
                            if (config.autoChooseWidescreen)
                            {
                                ArrayList videoCapabilities;
                                Broadcaster.RetrieveVideoCapabilities(videoDevice, out videoCapabilities);
                                bool resChosen = false;
                                foreach (Broadcaster.VideoConfiguration videoConfig in videoCapabilities)
                                {
                                    // Prefer HDv over the rest
                                    if (videoConfig.width == 640 && videoConfig.height == 360)
                                    {
                                        heightNode.FirstChild.Value = string.Format("{0}", 360);
                                        resChosen = true;
                                        break;
                                    }
                                }
                                // Try for at least 16x9
                                if (!resChosen)
                                {
                                    int winner = 0;
                                    foreach (Broadcaster.VideoConfiguration videoConfig in videoCapabilities)
                                    {
                                        // An exact double comparison: 1280/720 and 16/9 round to
                                        // the same double, but 854x480 is not exactly 16:9 and is
                                        // skipped.
                                        if ((videoConfig.width / (double)videoConfig.height) == (16 / (double)9))
                                        {
                                            if (videoConfig.width > winner)
                                            {
                                                winner = videoConfig.width;
                                                widthNode.FirstChild.Value = string.Format("{0}", videoConfig.width);
                                                heightNode.FirstChild.Value = string.Format("{0}", videoConfig.height);
                                            }
                                            resChosen = true;
                                        }
                                    }
                                }
                                if (!resChosen)
                                {
                                    config.autoChooseWidescreen = false;
                                }
                            }
                        }
                    }

                    XmlNode audioNode = capture.SelectSingleNode("audio");
                    if (audioNode != null)
                    {
                        XmlNode deviceNode = audioNode.SelectSingleNode("device");
                        if (deviceNode != null)
                        {
                            deviceNode.FirstChild.Value = audioDevice.Name;
                        }
                    }
                }
                XmlNode processing = flMediaEnc.SelectSingleNode("process");
                if (processing != null)
                {
                    XmlNode videoNode = processing.SelectSingleNode("video");
                    if (videoNode != null)
                    {
                        //delele node
                        if (config.autoChooseWidescreen)
                        {
                            XmlNode deInterlaceNode = videoNode.SelectSingleNode("deinterlace");
                            if (deInterlaceNode != null)
                            {
                                videoNode.RemoveChild(deInterlaceNode);
                            }
                        }
                        else
                        {
                            XmlNode deInterlaceNode = videoNode.SelectSingleNode("deinterlace");
                            if (deInterlaceNode != null)
                            {
                                deInterlaceNode.FirstChild.Value = "true";
                            }
                            else
                            {
                                deInterlaceNode = xDoc.CreateElement("deinterlace");
                                deInterlaceNode.AppendChild(xDoc.CreateTextNode("true"));
                                videoNode.AppendChild(deInterlaceNode);
                            }

                        }
                    }
                }

                XmlNode encN = flMediaEnc.SelectSingleNode("encode");
                if (encN != null)
                {
                    XmlNode videoNode = encN.SelectSingleNode("video");
                    if (videoNode != null)
                    {
                        XmlNode dataRateNode = videoNode.SelectSingleNode("datarate");
                        if (dataRateNode != null)
                        {
                            // Written with a trailing semicolon, as in "300;"; the output size
                            // likewise becomes "640x360;" or "640x480;".
                            dataRateNode.FirstChild.Value = ((int)dataRate).ToString() + ";";
                        }
                        XmlNode outputSizeNode = videoNode.SelectSingleNode("outputsize");
                        if (outputSizeNode != null)
                        {
                            if (config.autoChooseWidescreen)
                            {
                                outputSizeNode.FirstChild.Value = "640x360;";
                            }
                            else
                            {
                                outputSizeNode.FirstChild.Value = "640x480;";
                            }
                        }
                    }
                }
            }
            XmlNode output = flMediaEnc.SelectSingleNode("output");
            if (output != null)
            {
                XmlNode rtmpNode = output.SelectSingleNode("rtmp");
                if (rtmpNode != null)
                {
                    XmlNode urlNode = rtmpNode.SelectSingleNode("url");
                    if (urlNode != null)
                    {
                        // The rtmp and stream arguments go in as given, in the form GetFMLEParams
                        // builds.
                        urlNode.FirstChild.Value = rtmp;
                    }
                    XmlNode streamNode = rtmpNode.SelectSingleNode("stream");
                    if (streamNode != null)
                    {
                        streamNode.FirstChild.Value = stream;
                    }
                }
            }
            // FileMode.Create truncates any file present, and the profile is saved as indented
            // UTF-16.
            FileStream writer = new FileStream(filePath, FileMode.Create);
            XmlTextWriter xtWriter = new XmlTextWriter(writer, Encoding.Unicode);
            xtWriter.Formatting = Formatting.Indented;
            xDoc.Save(xtWriter);
            writer.Flush();
            writer.Close();
        }
        catch
        {
            return false;
        }
        return true;
    }
    #endregion FMLE Settings

    /// <summary>
    /// Re-invokes itself on the dispatcher thread with the same arguments and returns that result.
    /// checkFMLE true shows FMLEForm and returns true only for an OK result; false shows
    /// ExternalBroadcastForm with url and stream.
    /// </summary>
    public bool ShowExternalDialog(bool checkFMLE = true, string url = null, string stream = null)
    {
        if (!this.Dispatcher.CheckAccess())
            return (bool)this.Dispatcher.Invoke(new ShowFMLEDelegate(ShowExternalDialog), checkFMLE, url, stream);

        if (checkFMLE)
        {
            var fme = new FMLEForm();
            DialogResult = fme.ShowDialog();
            if (DialogResult == true)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        else if (!checkFMLE)
        {
            ExternalBroadcastForm externalForm = new ExternalBroadcastForm(url, stream);
            DialogResult = externalForm.ShowDialog();
            if (DialogResult == true)
            {
                // On OK, width, height and bitrate are parsed with Convert.ToInt32; text that
                // isn't an integer throws FormatException, which nothing here catches. The bitrate
                // is also copied into VideoBitrate.
                externalCaptureWidth = Convert.ToInt32(externalForm.externalWidth.Text);
                externalCaptureHeight = Convert.ToInt32(externalForm.externalHeight.Text);
                externalCaptureBitrate = Convert.ToInt32(externalForm.externalBitrate.Text);
                VideoBitrate = externalCaptureBitrate;
                return true;
            }
            else
            {
                return false;
            }
        }
        return false;
    }



        /// <summary>
        /// Acts only while on chat with ffmpeg capture. It tears the broadcaster down on the UI
        /// thread; InitializeBroadcaster then builds a new one and, since IsOnChat is true, starts
        /// broadcasting again in its ffmpeg branch.
        /// </summary>
        public void RestartBroadcast(string reason)
        {
            if (!IsOnChat)
                return;
            if (UseFFMPEG)
            {
                // Counts every restart attempt, including ones whose reinitialization fails.
                restartBroadcastCount++;
                Console.WriteLine("Is Chatting and RESTART BROADCAST Called");
                //DEINITIALIZE BROADCAST IS EXTREMELY IMP
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // DeInitialize runs before StopBroadcast, the same order Logout uses.
                    broadcaster.DeInitialize();
                    broadcaster.StopBroadcast();
                }));

                InitializeBroadcaster();
                // Sets a WPF control directly from the new broadcaster's preview, so this method
                // needs the UI thread from here on.
                mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;
                IsCapturing = true;
                broadcaster.UpdateABRBroadcastInfo(reason);
                // The success message shows only if the new broadcaster reports that it is
                // broadcasting.
                if (broadcaster.Broadcasting)
                {
                    ShowActionMessage("Request to Restart Broadcast successful.");
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the dispatcher thread. It saves settings, restores the login type
        /// changed by group or party mode, and clears the chat state, UI and counters. It then
        /// stops customer videos and the broadcast, and shows the mode's placeholder image.
        /// </summary>
        public void Logout()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SaveSettings();

                // LogOff is true only around ViewGroupTab or ViewPartyTab and is reset before
                // ToggleChat.
                LogOff = true;

                //ABR : Reset Login Type Info To Previous/RegularLoginTypeInfo.
                if (IsOnGroup || IsOnParty)
                {
                    // Restored before IsOnGroup and IsOnParty are cleared below, since those flags
                    // decide whether it happens.
                    currentLoginTypeInfo.id = previousLoginTypeInfo.id;         // Login Type Id
                    currentLoginTypeInfo.groupId = previousLoginTypeInfo.groupId; // Login Group Id
                    currentLoginTypeInfo.typeText = previousLoginTypeInfo.typeText; // Login Type Text
                }
                // Group takes priority over party when both are set.
                if (IsOnGroup)
                {
                    ViewGroupTab();
                }

                else if (IsOnParty)
                {
                    ViewPartyTab();
                }

                IsOnBreak = false;
                IsOnGroup = false;
                NotifyChange("GroupTabVisible");
                IsOnFake = false;
                IsOnParty = false;
                NotifyChange("PartyTabVisible");

                DoLimbo = false;
                LogOff = false;
                IsCapturing = false;

                // Ends the chat while performer is still set.
                if (IsOnChat == true)
                {
                    ToggleChat();
                }

                // Count is checked outside the lock, and only Clear runs under it.
                if (mainWindow.userListPublic.Count >= 1)
                {
                    lock (mainWindow.userListPublic)
                    {
                        mainWindow.userListPublic.Clear();
                    }
                }

                if (mainWindow.chatTextBox.Text != "")
                {
                    mainWindow.chatTextBox.Clear();
                }

                if (mainWindow.roomTopicLabel.Text != "")
                {
                    mainWindow.roomTopicLabel.Clear();
                }

                // Must come before performer = null, since the line reads its name and id.
                ErrorManager.LogMessage(3, "User " + performer.Name + " (" + performer.Id + ") has logged out.");
                loggedIn = false;
                performer = null;
                mainWindow.ClearMessages();

                // Counters are reset to zero for the next login.
                MaxCustomersText = "0";
                LabelCustomerCountText = "# Users: 0";
                TotalCreditsText = "0";
                CreditsFromShowsText = "0";
                CreditsFromTipsText = "0";
                CreditsFromGroupShowsText = "0";
                NumberOfTipsText = "0";
                NumberOfShowsText = "0";

                StopAllCustomerVideos();

                // Expects InitializeBroadcaster to have created the broadcaster. ffmpeg is
                // deinitialized before the broadcast stops, as in RestartBroadcast.
                if (broadcaster.Broadcasting)
                {

                    if (UseFFMPEG)
                    {
                        broadcaster.DeInitialize();
                    }
                    broadcaster.StopBroadcast();
                }

                // Checks the useFMLE, useExternal and useFFMPEG fields in that order. Only the
                // first one set changes the preview, and with none set the current image stays.
                if (useFMLE)
                {
                    //clear the camshow from image preview control
                    Console.WriteLine("Show me the ( External Broadcaster ) image.");
                    Uri uriSource = new Uri("Resources/LANDAVIKImageFMLE.png", UriKind.Relative);
                    ImageSource imgs = new BitmapImage(uriSource);
                    mainWindow.PreviewImage.Source = imgs;
                }
                else if (useExternal)
                {
                    //clear the camshow from image preview control
                    Console.WriteLine("Show me the ( External Broadcaster ) image.");
                    Uri uriSource = new Uri("Resources/LANDAVIKImageExternal.png", UriKind.Relative);
                    ImageSource imgs = new BitmapImage(uriSource);
                    mainWindow.PreviewImage.Source = imgs;
                }
                else if (useFFMPEG)
                {
                    Console.WriteLine("Show me the ( ValroTor ) image.");
                    Uri uriSource = new Uri("Resources/LANDAVIKImage.png", UriKind.Relative);
                    ImageSource imgs = new BitmapImage(uriSource);
                    mainWindow.PreviewImage.Source = imgs;
                }

                // Set after all teardown above, just before the window repaints.
                mainWindow.normalExit = true;
                mainWindow.Refresh();
            }));
        }
        #endregion
    }
}
