/*
 * Manages the desktop client's customer camera windows, capture and broadcast settings, microphone
 * mute state, connection-stability warnings and chat-server shutdown, all on the WPF application
 * object. Customer cam windows live in custVideoTable, keyed by customer id; start and stop
 * requests from other threads are first marshalled onto the UI dispatcher. Settings reach the
 * shared device and encoder properties from either a modal dialog or a settings object, are saved,
 * and then the built-in broadcaster is rebuilt and its preview bitmap rebound to the main window.
 * Chat errors flow through HandleError, which can start a one-time shutdown that ends in
 * KillChatServerConnection tearing down the chat session and the broadcast.
 */
using System;
using System.Windows;
using System.Xml.Serialization;
using System.Timers;
using System.Configuration;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading;
using System.Collections;
using System.Management;
using System.Collections.Generic;
using Common;
using Common.Chat;
using Common.Util;

using DirectShowLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using Common.Forms;

namespace Performer_Application_v5.x
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        // Methods

        public int GetTipSoundIndex()
        {
            // Returns the current index and flips the stored value, so successive calls alternate.
            // Starting from 0 the calls return 0, 1, 0, 1. Any stored value other than 1 becomes 1
            // after the call.
            int index = tipSoundIndex;
            if (tipSoundIndex == 1)
                tipSoundIndex = 0;
            else
                tipSoundIndex = 1;

            return index;
        }

        // ************************************************************************************
        // Video Presentation

        delegate void StartCustomerVideoDelegate(string videoHost, int custId, string custName, int width, int height);
        /// <summary>
        /// Entry point that may be called from a non-UI thread. It resolves the site type from the
        /// performer and passes it on as the string "adult" or "psychic".
        /// </summary>
        private void StartCustomerVideo(string videoHost, int custId, string custName, int width, int height)
        {
            // The window is created and shown in the overload below, so the call must run on the
            // dispatcher thread. Invoke blocks until the UI thread has finished the call.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new StartCustomerVideoDelegate(StartCustomerVideo), new object[] { videoHost, custId, custName, width, height });
                return;
            }

            // Any site type other than ADULT is sent as "psychic", which selects the second URL
            // branch.
            StartCustomerVideo(videoHost, custId, custName, width, height, Performer.SiteType == SysPerformer.PERFORMER_SITE_TYPE.ADULT ? "adult" : "psychic");
        }

        /// <summary>
        /// Builds the customer-cam page URL, replaces any existing window for this customer, clamps
        /// and scales the requested size, then registers and shows a new preview window.
        /// </summary>
        private void StartCustomerVideo(string videoHost, int custId, string custName, int width, int height, string siteType)
        {
            string webBrowserUrl = "";
            // Both branches send the same query parameters and differ only in the domain and path
            // prefix. The key parameter is the hex MD5 of the customer id, the video host and a
            // fixed suffix, joined as one string.
            if (siteType == "adult")
                webBrowserUrl = ChatUtil.GetLandavikHttpDomain(true) +
                @"/chat/fms-external/customer-cam.php?model_id=" + Performer.Id +
                "&user_id=" + custId +
                "&video_host=" + videoHost +
                "&key=" + Crypt.ByteArrayToHexString(Crypt.MD5hash(custId + videoHost + "KEY_SALT_PLACEHOLDER"));
            else
                webBrowserUrl = ChatUtil.GetPrineVelHttpDomain(true) +
                @"/fms-external/customer-cam.php?model_id=" + Performer.Id +
                "&user_id=" + custId +
                "&video_host=" + videoHost +
                "&key=" + Crypt.ByteArrayToHexString(Crypt.MD5hash(custId + videoHost + "KEY_SALT_PLACEHOLDER"));            

            ErrorManager.LogMessage(4, logHeader + "Start cam2cam with " + custName + " (" + width + "x" + height + "): Navigating to " + webBrowserUrl);

            // Opening a second window for the same customer first closes the old one. This keeps
            // one table entry per customer id, which Add below depends on, because adding an
            // existing key to the table would throw.
            if (custVideoTable[custId] != null)
            {
                StopCustVideo(custId);
            }

            // Out-of-range sizes fall back to defaults: a width outside 100..2000 becomes 160, and
            // a height outside 60..2000 becomes 120.
            if (width < 100 || width > 2000)
                width = 160;
            if (height < 60 || height > 2000)
                height = 120;

            // Small feeds are shown at double size. For example, a width of 50 is first reset to
            // 160 and a height of 120 is kept, so the window is 320x240. A 150x300 request is not
            // doubled, because its height is already 200 or more.
            if (width < 200 && height < 200)
            {
                width *= 2;
                height *= 2;
            }

            // The size and URL are stored with the window so the whole cam session can be looked
            // up later by customer id.
            var data = new Cam2camData();
            data.videoForm = new PreviewForm(webBrowserUrl);
            data.videoWidth = width;
            data.videoHeight = height;
            data.url = webBrowserUrl;

            try
            {
                // The table is also changed by the stop paths, so every Add and Remove takes the
                // same monitor.
                Monitor.Enter(custVideoTable);

                custVideoTable.Add(custId, data);
            }
            finally
            {
                Monitor.Exit(custVideoTable);
            }

            (data.videoForm).Title = "Customer Cam - " + custName;
            (data.videoForm).Topmost = true;
            (data.videoForm).Tag = custId;
            (data.videoForm).Show();

        }

        /// <summary>
        /// Reports whether this customer's cam window is currently visible. A customer with no
        /// table entry gives false and logs an error, and so does a window that was hidden with
        /// ShowCustomerVideo.
        /// </summary>
        public bool IsViewingCustomer(int custId)
        {
            bool ret = false;

            if (custVideoTable[custId] != null)
            {
                Cam2camData data = (Cam2camData)custVideoTable[custId];
                PreviewForm form = data.videoForm;
                ret = form.IsVisible;
            }
            else
            {
                ErrorManager.LogError(2, errHeader + "IsViewingCustomer can't find custId " + custId + ".");
            }

            return ret;
        }

        /// <summary>
        /// Shows or hides an existing cam window without closing it, so the table entry and the
        /// window's browser stay alive. When showing, it also restores a minimised window to its
        /// normal state.
        /// </summary>
        public void ShowCustomerVideo(int custId, bool show)
        {
            if (custVideoTable[custId] != null)
            {
                Cam2camData data = (Cam2camData)custVideoTable[custId];
                PreviewForm form = data.videoForm;
                if (show == true)
                {
                    form.Visibility = Visibility.Visible;
                }
                else
                {
                    form.Visibility = Visibility.Hidden;
                }
                if (show == true)
                {
                    form.WindowState = WindowState.Normal;
                }
            }
            else
            {
                ErrorManager.LogError(2, errHeader + "Trying to " + (show ? "show" : "hide") + " cam2cam window, but couldn't find custId " + custId + ".");
            }
        }

        delegate void StopCustomerVideoDelegate(int custId);
        /// <summary>
        /// Thread-safe wrapper that moves the close onto the dispatcher before StopCustVideo
        /// touches the window.
        /// </summary>
        private void StopCustomerVideo(int custId)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new StopCustomerVideoDelegate(StopCustomerVideo), new object[] { custId });
                return;
            }

            StopCustVideo(custId);
        }


        /// <summary>
        /// Closes one customer's cam window and removes its table entry. It must run on the UI
        /// thread. An unknown customer id is only logged.
        /// </summary>
        private void StopCustVideo(int custId)
        {
            if (custVideoTable[custId] != null)
            {
                Cam2camData data = (Cam2camData)custVideoTable[custId];

                ErrorManager.LogMessage(4, logHeader + "Stop cam2cam for custId " + custId + ".");

                // The window's own close routine runs first, then its embedded browser is
                // disposed, and only then is the window closed.
                data.videoForm.CloseWindow();
                data.videoForm.Cam2CamWebBrowser.Dispose();
                data.videoForm.Close();

                try
                {
                    Monitor.Enter(custVideoTable);
                    // Removing the entry makes a later start for this customer build a fresh
                    // window instead of closing this one again.
                    custVideoTable.Remove(custId);
                }
                finally
                {
                    Monitor.Exit(custVideoTable);
                }

            }
            else
            {
                ErrorManager.LogError(2, errHeader + "Trying to stop cam2cam, but couldn't find custId " + custId + ".");
            }

        }

        delegate void StopAllCustomerVideoDelegate();
        /// <summary>
        /// Thread-safe wrapper for closing every open cam window, such as when a chat session ends.
        /// </summary>
        private void StopAllCustomerVideos()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new StopAllCustomerVideoDelegate(StopAllCustomerVideos));
                return;
            }
            StopAllCustVideo();
        }

        /// <summary>
        /// Closes every cam window and, only if at least one was open, tells the performer that the
        /// cam-to-cam session has ended. Any exception is logged and swallowed, so a later window
        /// may be left open if an earlier one fails.
        /// </summary>
        private void StopAllCustVideo()
        {
            try
            {
                if (custVideoTable.Count > 0)
                {
                    // The keys are copied into an array first, because StopCustVideo removes
                    // entries from the table while this loop is running. Enumerating the live key
                    // collection instead would fail once the table changes.
                    object[] keys = new object[custVideoTable.Count];
                    custVideoTable.Keys.CopyTo(keys, 0);

                    // The copied keys are processed from last to first. Removing a key that
                    // StopCustVideo has already removed leaves the table unchanged.
                    for (int i = (keys.Length - 1); i >= 0; i--)
                    {
                        StopCustVideo((int)keys[i]);
                        try
                        {
                            Monitor.Enter(custVideoTable);
                            custVideoTable.Remove(keys[i]);
                        }
                        finally
                        {
                            Monitor.Exit(custVideoTable);
                        }
                    }

                    mainWindow.WriteSystemAdminMessage("The cam to cam has ended.");
                }
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(2, errHeader + "Exception in StopAllCustVideo(), " + ex.Message + ".");
            }
        }
        // ************************************************************************************

        private void SetAudioMuted(bool value)
        {
            // The property is set before the interface refresh, because UpdateMicrophoneInterface
            // reads AudioMuted to choose the button content.
            this.AudioMuted = value;
            this.UpdateMicrophoneInterface();
        }

        delegate void UpdateInterfaceDelegate();
        /// <summary>
        /// Syncs the mute button and the mic slider with AudioMuted. It may be called from any
        /// thread and re-invokes itself on the dispatcher.
        /// </summary>
        public void UpdateMicrophoneInterface()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new UpdateInterfaceDelegate(UpdateMicrophoneInterface));
                return;
            }

            // When muted, the slider is disabled and dimmed to 30% opacity so its volume cannot be
            // changed. Unmuting restores full opacity. Both branches then refresh the main form's
            // properties.
            if (this.AudioMuted == true)
            {
                mainWindow.MuteMicButton.Content = this.FindResource("Mute");
                mainWindow.MicSlider.IsEnabled = false;
                mainWindow.MicSlider.Opacity = 0.3;
                this.UpdateMainFormProperties();
            }
            else
            {
                mainWindow.MuteMicButton.Content = this.FindResource("Unmute");
                mainWindow.MicSlider.IsEnabled = true;
                mainWindow.MicSlider.Opacity = 1.0;
                this.UpdateMainFormProperties();
            }
        }

        // ************************************************************************************
        // Setup

        public void StartVideo()
        {
            // Looks up the saved device names. A device that is unplugged or renamed comes back
            // null and sends the performer into the setup dialog.
            videoDevice = Broadcaster.FindVideoDevice(videoDeviceName);
            audioDevice = Broadcaster.FindAudioDevice(audioDeviceName);

            // The result of the dialog is kept in gotDevices. The check below relies on the device
            // fields, which the dialog sets when it is accepted.
            if (videoDevice == null || audioDevice == null)
            {
                MessageBox.Show("You will need to configure your audio/video settings before you can login.", "Audio/Video Setup Required");

                gotDevices = ShowAudioVideoSettingsFormStartup();
            }

            // Capture is marked as started only once both devices resolve. The broadcaster and its
            // live preview are only built when the built-in broadcaster is selected; the other
            // broadcaster modes leave the preview alone.
            if (videoDevice != null && audioDevice != null)
            {
                IsCapturing = true;
                settingsSelected = true;

                if (UseFFMPEG)
                {
                    InitializeBroadcaster();
                    mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;
                }
            }
        }

        /// <summary>
        /// Returns true only when the setup dialog was shown and accepted. When both devices are
        /// already set, the dialog is skipped, the result stays false and the broadcaster is not
        /// initialized here.
        /// </summary>
        public bool StartVideoCapture()
        {
            bool ret = false;

            if (videoDevice == null || audioDevice == null)
            {
                MessageBox.Show("You will need to configure your audio/video settings before you can login.", "Audio/Video Setup Required");

                ret = ShowAudioVideoSettingsFormStartup();
            }

            if (ret == true && UseFFMPEG)
            {
                InitializeBroadcaster();
                mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;

                IsCapturing = true;
            }

            return ret;
        }


        delegate bool ShowAudioVideoFormStartupDelegate();
        /// <summary>
        /// Modal device and broadcast setup dialog used at startup. On acceptance it copies each
        /// changed value back into the application properties and saves them. On cancel it shows an
        /// error and returns false.
        /// </summary>
        public bool ShowAudioVideoSettingsFormStartup()
        {
            bool ret = false;

            if (!this.Dispatcher.CheckAccess())
            {
                return (bool)this.Dispatcher.Invoke(new ShowAudioVideoFormStartupDelegate(ShowAudioVideoSettingsFormStartup));
            }

            SetupAudioVideoForm settingsForm = new SetupAudioVideoForm(this);

            // The dialog is filled from the current properties, so it opens showing the saved
            // configuration.
            settingsForm.VideoDevice = VideoDeviceName;
            settingsForm.AudioDevice = AudioDeviceName;
            settingsForm.Channels = Channels;
            settingsForm.AspectRatio = AspectRatio;
            settingsForm.AudioBitrate = AudioBitrate;
            settingsForm.VideoBitrate = VideoBitrate;
            settingsForm.FrameRate = FrameRate;
            settingsForm.AutoUnmuteAudio = AutoUnmuteAudio;
            settingsForm.BuiltInBroadcasterChecked = UseFFMPEG;
            settingsForm.FMLEBroadcasterChecked = UseFMLE;
            settingsForm.ExternalBroadcasterChecked = UseExternal;
            settingsForm.AutoConfig = AutoConfig;
            settingsForm.EnableNoiseGateMenu = EnableNoiseGate;
            settingsForm.ThresholdNoiseGateMenu = NoiseGateThreshold;
            settingsForm.AttackNoiseGateMenu = NoiseGateAttack;
            settingsForm.HoldNoiseGateMenu = NoiseGateHold;
            settingsForm.EnableNoiseGateBaselineTestMenu = EnableNoiseGateBaselineTest;

            // Passes the three broadcaster choices so the dialog can set up its controls for the
            // selected mode.
            settingsForm.ConfigureInterface(UseFFMPEG, UseFMLE, UseExternal);

            DialogResult = settingsForm.ShowDialog();
            // DialogResult is true only when the dialog was accepted. A cancelled or closed dialog
            // goes to the error branch.
            if (DialogResult == true)
            {
                ret = true;
                System.Console.WriteLine("Changes being made after a sanity check, will save a/v settings properties.");
                // The device is looked up again when the name changed or no device object is held
                // yet. The property is then set from the found device's own name.
                if (videoDeviceName != settingsForm.VideoDevice || videoDevice == null)
                {
                    videoDevice = Broadcaster.FindVideoDevice(settingsForm.VideoDevice);
                    VideoDeviceName = videoDevice.Name;
                }

                if (audioDeviceName != settingsForm.AudioDevice || audioDevice == null)
                {
                    audioDevice = Broadcaster.FindAudioDevice(settingsForm.AudioDevice);
                    AudioDeviceName = audioDevice.Name;
                }

                if (channels != settingsForm.Channels)
                {
                    Channels = settingsForm.Channels;
                }

                if (aspectRatio != settingsForm.AspectRatio)
                {
                    AspectRatio = settingsForm.AspectRatio;
                }

                if (audioBitrate != settingsForm.AudioBitrate)
                {
                    AudioBitrate = settingsForm.AudioBitrate;
                }

                if (videoBitrate != settingsForm.VideoBitrate)
                {
                    VideoBitrate = settingsForm.VideoBitrate;
                }

                if (frameRate != settingsForm.FrameRate)
                {
                    FrameRate = settingsForm.FrameRate;
                }

                if (autoUnmuteAudio != settingsForm.AutoUnmuteAudio)
                {
                    AutoUnmuteAudio = settingsForm.AutoUnmuteAudio;
                }

                if (useFFMPEG != settingsForm.BuiltInBroadcasterChecked)
                {
                    System.Console.WriteLine("Saved new UseFFMPEG is checked" + UseFFMPEG);
                    UseFFMPEG = settingsForm.BuiltInBroadcasterChecked;
                }

                if (useFMLE != settingsForm.FMLEBroadcasterChecked)
                {
                    System.Console.WriteLine("Saved new useFMLE is checked" + useFMLE);
                    UseFMLE = settingsForm.FMLEBroadcasterChecked;
                }

                if (useExternal != settingsForm.ExternalBroadcasterChecked)
                {
                    System.Console.WriteLine("Saved new useExternal is checked" + useExternal);
                    UseExternal = settingsForm.ExternalBroadcasterChecked;
                }

                if (autoConfig != settingsForm.AutoConfig)
                {
                    AutoConfig = settingsForm.AutoConfig;
                }

                // Auto configuration overrides the chosen settings with medium encoding quality
                // and one audio channel. This runs after Channels was copied above, so it wins
                // over the dialog's value.
                if (settingsForm.AutoConfig == true)
                {
                    encodingQuality = "medium";
                    Channels = 1;
                }

                // Settings are saved only after every property has been updated, so one save
                // captures the full set.
                SaveSettings();

                settingsSelected = true;
            }
            else
            {
                ret = false;
                // Cancelling always shows this error here, unlike ShowAudioVideoSettingsForm,
                // which only shows it before any settings have been selected.
                StandardDialogs.ShowError("You will need to select proper Audio / Video settings before you can start a chat. Please go back to settings and make your Broadcast selection.", "Select Settings");
            }

            return ret;
        }

        delegate void ShowAudioVideoFormDelegate();
        /// <summary>
        /// Settings dialog opened while the application is running. Depending on the broadcaster
        /// chosen, it either stops the built-in broadcaster and shows a static icon, or rebuilds
        /// the broadcaster with the new encoder and device settings.
        /// </summary>
        public void ShowAudioVideoSettingsForm()
        {
            bool wasUsingFFMPEG = UseFFMPEG;

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ShowAudioVideoFormDelegate(ShowAudioVideoSettingsForm));
                return;
            }

            savf = new SetupAudioVideoForm(this);

            // Only allow one, BuiltIn or FMLE
            if (UseFFMPEG && UseFMLE)
            {
                // If both flags are set, the built-in broadcaster wins and FMLE is cleared before
                // the dialog is filled.
                UseFMLE = false;
            }

            savf.VideoDevice = VideoDeviceName;
            savf.AudioDevice = AudioDeviceName;
            savf.Channels = Channels;
            savf.AspectRatio = AspectRatio;
            savf.AudioBitrate = AudioBitrate;
            savf.VideoBitrate = VideoBitrate;
            savf.FrameRate = FrameRate;
            savf.AutoUnmuteAudio = AutoUnmuteAudio;
            savf.BuiltInBroadcasterChecked = UseFFMPEG;
            savf.FMLEBroadcasterChecked = UseFMLE;
            savf.ExternalBroadcasterChecked = UseExternal;
            savf.AutoConfig = AutoConfig;
            savf.EnableNoiseGateMenu = EnableNoiseGate;
            savf.ThresholdNoiseGateMenu = NoiseGateThreshold;
            savf.AttackNoiseGateMenu = NoiseGateAttack;
            savf.HoldNoiseGateMenu = NoiseGateHold;
            savf.EnableNoiseGateBaselineTestMenu = EnableNoiseGateBaselineTest;

            savf.ConfigureInterface(UseFFMPEG, UseFMLE, UseExternal);

            DialogResult = savf.ShowDialog();

            if (DialogResult == true)
            {

                // The dialog's combined configuration object is the source for the values applied
                // below. The three broadcaster flags are checked in order FMLE, External, then
                // built-in, and the first one set is used.
                Broadcaster.BasicAVSettings avSettings = savf.Configuration;
                UseFFMPEG = avSettings.useFFMPEG;
                UseFMLE = avSettings.useFMLE;
                UseExternal = avSettings.useExternal;
                EnableNoiseGate = savf.EnableNoiseGateMenu;

                if (avSettings.useFMLE)
                {
                    this.VideoDevice = Broadcaster.FindVideoDevice(avSettings.videoDeviceName);
                    this.AudioDevice = Broadcaster.FindAudioDevice(avSettings.audioDeviceName);

                    // Changing away from the built-in broadcaster shuts it down so it stops
                    // capturing. The preview then shows an icon instead of the live bitmap.
                    if (wasUsingFFMPEG)
                    {
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            broadcaster.DeInitialize();
                        }));
                    }

                    Uri videoIcon = new Uri("Resources/LANDAVIKImageFMLE.png", UriKind.Relative);
                    var videoImage = new System.Windows.Media.Imaging.BitmapImage(videoIcon);
                    mainWindow.PreviewImage.Source = videoImage;
                }
                else if (avSettings.useExternal)
                {
                    this.VideoDevice = Broadcaster.FindVideoDevice(avSettings.videoDeviceName);
                    this.AudioDevice = Broadcaster.FindAudioDevice(avSettings.audioDeviceName);

                    if (wasUsingFFMPEG)
                    {
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            broadcaster.DeInitialize();
                        }));
                    }

                    Uri videoIcon = new Uri("Resources/LANDAVIKImageExternal.png", UriKind.Relative);
                    var videoImage = new System.Windows.Media.Imaging.BitmapImage(videoIcon);
                    mainWindow.PreviewImage.Source = videoImage;
                }
                else if (avSettings.useFFMPEG)
                {
                    // The old broadcaster is torn down before a new one is built, so two instances
                    // never hold the capture devices at once.
                    if (wasUsingFFMPEG && broadcaster != null)
                    {
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            broadcaster.DeInitialize();
                        }));
                    }

                    // Encoder settings are copied before InitializeBroadcaster, which presumably
                    // reads these properties to configure the new broadcaster.
                    FrameRate = avSettings.outputFPS;
                    CaptureInterval = avSettings.captureInterval;
                    AspectRatio = avSettings.aspectRatio;
                    VideoBitrate = avSettings.bitrate;
                    AudioBitrate = avSettings.audioBitrate;
                    Channels = avSettings.channels;

                    this.VideoDevice = Broadcaster.FindVideoDevice(avSettings.videoDeviceName);
                    this.VideoDeviceName = this.VideoDevice.Name;
                    this.AudioDevice = Broadcaster.FindAudioDevice(avSettings.audioDeviceName);
                    this.AudioDeviceName = this.AudioDevice.Name;
                    this.AutoUnmuteAudio = avSettings.autoUnmuteAudio;
                    this.AutoConfig = avSettings.autoConfig;
                    // Same auto-config override as at startup: medium encoding quality and mono
                    // audio, applied after Channels was set from the dialog.
                    if (avSettings.autoConfig)
                    {
                        encodingQuality = "medium";
                        this.Channels = 1;
                    }

                    // The preview must be rebound after initialization, because the new
                    // broadcaster exposes its own preview bitmap.
                    InitializeBroadcaster();
                    mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;

                    IsCapturing = true;

                    ShowActionMessage("New Audio and Video Settings have been applied");                        

                }

                // Runs for every broadcaster mode on acceptance, including FMLE and External.
                SaveSettings();

                settingsSelected = true;
                mainWindow.Refresh();
            }

            else
            {
                // A cancel only shows the error if no settings were ever accepted, so cancelling
                // after an earlier setup is silent.
                if (!settingsSelected)
                {
                    StandardDialogs.ShowError("You will need to select proper Audio / Video settings before you can start a chat. Please go back to settings and make your Broadcast selection.", "Select Settings");
                }
            }

            // The dialog reference is cleared once it has closed.
            savf = null;

            mainWindow.Refresh();
        }

        /// <summary>
        /// Applies a settings object from outside the dialog, saves it, and, if the built-in
        /// broadcaster is selected and a restart is requested, rebuilds the broadcaster while
        /// keeping the broadcast information updated.
        /// </summary>
        public void ApplyVideoSettings(Broadcaster.BasicAVSettings settings, bool restartBroadcast)
        {
            FrameRate = settings.outputFPS;
            AspectRatio = settings.aspectRatio;
            if (CaptureInterval != settings.captureInterval)
            {
                CaptureInterval = settings.captureInterval;
            }

            VideoBitrate = settings.bitrate;
            AudioBitrate = settings.audioBitrate;

            if (Channels != settings.channels)
            {
                Channels = settings.channels;
            }
            // Sample rate and threading are fixed here whatever the settings object holds: 44100
            // Hz and multi-threaded encoding. Encoding quality is fixed to medium below.
            SampleRate = 44100;
            ForceSingleThread = false;

            // The video device is only changed when no chat is active, so an ongoing chat keeps
            // its camera. The audio device below is switched even during a chat.
            if (videoDevice == null || videoDevice.Name != settings.videoDeviceName)
            {
                if (!IsOnChat)
                {
                    this.VideoDevice = Broadcaster.FindVideoDevice(settings.videoDeviceName);
                    this.VideoDeviceName = this.VideoDevice.Name;
                }

            }

            // A device that cannot be found would make the Name read below throw, so the settings
            // object is expected to name a device that is present.
            if (audioDevice == null || audioDevice.Name != settings.audioDeviceName)
            {                
                this.AudioDevice = Broadcaster.FindAudioDevice(settings.audioDeviceName);
                this.AudioDeviceName = this.AudioDevice.Name;
            }

            encodingQuality = "medium";
            this.AutoUnmuteAudio = settings.autoUnmuteAudio;
            this.AutoConfig = settings.autoConfig;

            this.UseFFMPEG = settings.useFFMPEG;
            this.UseFMLE = settings.useFMLE;
            this.UseExternal = settings.useExternal;
            
            SaveSettings();

            if (ShowDebugInfo)
                WriteChatDebug("ApplyVideoSettings() -  Sample Rate: " + SampleRate + " Audio Bitrate: " + settings.audioBitrate + " Channels: " + settings.channels);

            // Without restartBroadcast, the properties are changed and saved but the running
            // broadcaster keeps its old configuration.
            if (UseFFMPEG && restartBroadcast)
            {
                System.Console.WriteLine("Is Chatting and BROADCAST will change");
                          
                // NEED TO RESTART FFMPEG!
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    // The broadcaster is shut down and its broadcast stopped on the dispatcher
                    // before it is rebuilt with the new settings.
                    this.broadcaster.DeInitialize();
                    this.broadcaster.StopBroadcast();
                }));

                InitializeBroadcaster();
                // lets refresh the preview screen
                mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;
                IsCapturing = true;

                // The new stream information is sent with this reason. The confirmation message
                // only appears if the new broadcaster reports that it is broadcasting.
                string updateReason = " reason: monitor requested.";
                this.broadcaster.UpdateABRBroadcastInfo(updateReason);
                if (this.broadcaster.Broadcasting)
                    ShowActionMessage("New Audio and Video Settings have been applied. " + updateReason);
            }
        }

        /// <summary>
        /// Same property update and save as the overload above, but the broadcaster is always
        /// rebuilt when the built-in one is selected, and the broadcast itself is not stopped or
        /// announced.
        /// </summary>
        public void ApplyVideoSettings(Broadcaster.BasicAVSettings settings, bool restartBroadcast, bool wasExternal)
        {
            FrameRate = settings.outputFPS;
            AspectRatio = settings.aspectRatio;
            if (CaptureInterval != settings.captureInterval)
            {
                CaptureInterval = settings.captureInterval;
            }

            VideoBitrate = settings.bitrate;
            AudioBitrate = settings.audioBitrate;

            if (Channels != settings.channels)
            {
                Channels = settings.channels;
            }
            SampleRate = 44100;
            ForceSingleThread = false;

            if (videoDevice == null || videoDevice.Name != settings.videoDeviceName)
            {
                if (!IsOnChat)
                {
                    this.VideoDevice = Broadcaster.FindVideoDevice(settings.videoDeviceName);
                    this.VideoDeviceName = this.VideoDevice.Name;
                }

            }

            if (audioDevice == null || audioDevice.Name != settings.audioDeviceName)
            {
                this.AudioDevice = Broadcaster.FindAudioDevice(settings.audioDeviceName);
                this.AudioDeviceName = this.AudioDevice.Name;
            }

            encodingQuality = "medium";
            this.AutoUnmuteAudio = settings.autoUnmuteAudio;
            this.AutoConfig = settings.autoConfig;

            this.UseFFMPEG = settings.useFFMPEG;
            this.UseFMLE = settings.useFMLE;
            this.UseExternal = settings.useExternal;

            SaveSettings();

            if (ShowDebugInfo)
                WriteChatDebug("ApplyVideoSettings() -  Sample Rate: " + SampleRate + " Audio Bitrate: " + settings.audioBitrate + " Channels: " + settings.channels);

            if (UseFFMPEG )
            {
                // Coming from the external broadcaster there is no built-in broadcaster to shut
                // down, so it is only created. Otherwise the running one is shut down first.
                if (wasExternal)
                {                 
                    InitializeBroadcaster();
                    mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;

                    IsCapturing = true;

                    ShowActionMessage("New Audio and Video Settings have been applied");
                }
                else
                {
                    System.Console.WriteLine("Not on Chat and CAPTURE will change");
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        this.broadcaster.DeInitialize();
                    }));

                    InitializeBroadcaster();
                    // lets refresh the preview screen
                    mainWindow.PreviewImage.Source = broadcaster.PreviewBitmap;

                    IsCapturing = true;
                    ShowActionMessage("New Audio and Video Settings have been applied");
                }
                
            }
        }

        // ************************************************************************************

        public void ReportSendError(int error, string serverPublicName)
        {
            // Reports a send failure only when reporting is enabled in config and the error code
            // is nonzero. For example, error 0 is never reported.
            if (config.reportSendErrors && error != 0)
            {
                // The numeric error code is sent as error_text together with the performer id and
                // the server name.
                string args = String.Format("model_id={0}&server={1}&error_text={2}", performer.Id, serverPublicName, error);
                ServerErrorReporter.ReportError(635, args);
            }
        }

        /// <summary>
        /// Central handler for chat-server messages. Reconnect notices are counted as chat
        /// disconnects, other messages are written to the chat pane, and a shutdown request starts
        /// the logout once.
        /// </summary>
        private void HandleError(string message, bool shutdown)
        {
            ErrorManager.LogError(5, "HANDLEERROR: " + message + " - BOOL: " + shutdown);

            // A full-reconnect notice counts toward the disconnect-stability warning. The
            // reconnect-success notice is dropped without being shown.
            if (message == "CS_FULL_RECONNECT" || message == "CS_RECONNECT_FULL_SUCCESS")
            {
                if (message == "CS_FULL_RECONNECT")
                {
                    AddChatDisconnect(GetChatServerName());
                }
            }
            else
            {
                // csError selects whether the message is styled as an error or as a normal system
                // message.
                if (this.csError)
                    mainWindow.WriteSystemErrorMessage(message);
                else
                    mainWindow.WriteSystemMessage(message);
            }

            if (shutdown)
            {
                // csShuttingDown keeps repeated shutdown errors from reporting and starting the
                // teardown more than once.
                if (!csShuttingDown)
                {
                    csShuttingDown = true;
                    mainWindow.WriteSystemMessage("Logging you out from the chat system and stop broadcasting...");
                    ServerErrorReporter.ReportError(613, "model_id=" + Performer.Id + "&server=" + GetChatServerName() + "&error_text=" + System.Web.HttpUtility.UrlEncode(message));


                    // The teardown runs from a new thread, so HandleError returns without waiting.
                    // KillChatServerConnection then hands itself back to the dispatcher.
                    ThreadStart start = delegate { KillChatServerConnection(); };
                    Thread thread = new Thread(start);
                    thread.Name = "Shutdown cs";
                    thread.Start();
                }
            }
        }


        public void WriteChat(string message, bool error)
        {
            mainWindow.WriteChat(message, error);
        }

        /// <summary>
        /// Debug lines go to the chat pane with the admin message style and a "Debug: " prefix.
        /// </summary>
        public void WriteChatDebug(string message)
        {
            mainWindow.WriteChat("adminMessages adminStandard", "Debug: " + message, false, "", "");
        }

        /// <summary>
        /// One recorded disconnect: the server host and the UTC time it happened, used for the
        /// five-minute sliding window below.
        /// </summary>
        private struct Disconnect
        {
            public string serverHostname;
            public DateTime timeDisconnected;
        }

        /// <summary>
        /// Records a video disconnect and warns once at least three have happened within five
        /// minutes. The warning is shown at most once a minute.
        /// </summary>
        public void AddVideoDisconnect(string hostname)
        {
            DateTime now = DateTime.UtcNow;
            Disconnect disconnect;
            disconnect.serverHostname = hostname;
            disconnect.timeDisconnected = now;

            ArrayList newDisconnects = new ArrayList();
            ArrayList lockedDisconnects = videoDisconnects;

            try
            {
                Monitor.Enter(lockedDisconnects);

                // Only entries younger than five minutes are kept. For example, with disconnects
                // at 0, 2 and 4 minutes, the one at 4 leaves three entries and warns. A new one at
                // 6 drops the 0 entry, keeps the 2 and 4 entries and adds itself, so there are
                // three again; it warns again because the last warning was two minutes earlier.
                foreach (Disconnect d in videoDisconnects)
                {
                    TimeSpan dur = now - d.timeDisconnected;
                    double durMinutes = dur.TotalMinutes;
                    if (durMinutes < DISCONNECTS_TIME_INTERVAL)
                        newDisconnects.Add(d);
                }

                // The kept entries go back into the same list, so the monitor on it, which the
                // finally block releases, guards every caller.
                videoDisconnects.Clear();
                videoDisconnects.AddRange(newDisconnects);
                videoDisconnects.Add(disconnect);
            }
            finally
            {
                Monitor.Exit(lockedDisconnects);
            }

            // The count includes the disconnect just added, so the third disconnect within five
            // minutes triggers the check.
            if (videoDisconnects.Count >= REQUIRED_DISCONNECTS_PER_TIME_INTERVAL)
            {
                if ((now - lastVideoDisconnectWarning).TotalMinutes >= DISCONNECTS_MAX_WARNING_RATE)
                {
                    lastVideoDisconnectWarning = now;
                    mainWindow.WriteSystemErrorMessage("Your internet connection appears to be unstable and is causing your video stream to be periodically interrupted.");
                }
            }
        }

        /// <summary>
        /// Same five-minute, three-disconnect, once-a-minute rule as AddVideoDisconnect, applied to
        /// chat-server disconnects with its own list and warning time.
        /// </summary>
        public void AddChatDisconnect(string hostname)
        {
            DateTime now = DateTime.UtcNow;
            Disconnect disconnect;
            disconnect.serverHostname = hostname;
            disconnect.timeDisconnected = now;

            ArrayList newDisconnects = new ArrayList();
            ArrayList lockedDisconnects = chatDisconnects;

            try
            {
                Monitor.Enter(lockedDisconnects);

                foreach (Disconnect d in chatDisconnects)
                {
                    TimeSpan dur = now - d.timeDisconnected;
                    double durMinutes = dur.TotalMinutes;
                    if (durMinutes < DISCONNECTS_TIME_INTERVAL)
                        newDisconnects.Add(d);
                }

                chatDisconnects.Clear();
                chatDisconnects.AddRange(newDisconnects);
                chatDisconnects.Add(disconnect);
            }
            finally
            {
                Monitor.Exit(lockedDisconnects);
            }

            if (chatDisconnects.Count >= REQUIRED_DISCONNECTS_PER_TIME_INTERVAL)
            {
                if ((now - lastChatDisconnectWarning).TotalMinutes >= DISCONNECTS_MAX_WARNING_RATE)
                {
                    lastChatDisconnectWarning = now;
                    mainWindow.WriteSystemErrorMessage("Your internet connection appears to be unstable which may cause some chat messages to not be received.");
                }
            }
        }

        // Call this method to shutdown the server connection ONLY if there is an error
        // and the connection has been lost. The only reason this method is exposed publicly
        // is for the case where the shutdown process takes longer than expected and the
        // shutdown lingers forever. In this case, the user can force the connection to be killed.
        delegate void KillChatServerConnectionDelegate();
        /// <summary>
        /// Runs the logout on the UI thread: it ends the chat session, stops the broadcast if it is
        /// live, restores the shutdown state and then tells the performer.
        /// </summary>
        public void KillChatServerConnection()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new KillChatServerConnectionDelegate(KillChatServerConnection));
                return;
            }

            // The public name is read first, because cs is set to null below and the name is still
            // needed for the final message.
            string serverPublicName = cs.PublicName;

            ErrorManager.LogError(2, errHeader + "Entering KillChatServerConnection(), cs = " + serverPublicName);

            // The chat connection is ended before ExitChat runs and before the reference is
            // cleared.
            cs.Terminate(false);

            ExitChat();
            cs = null;
            this.IsOnChat = false;

            // Stopping the broadcast is skipped when the broadcaster is not broadcasting.
            if (broadcaster.Broadcasting == true)
            {
                broadcaster.StopBroadcast();
            }

            // Called after the connection and the broadcast are gone.
            RestoreChatServerShutdown();

            mainWindow.Refresh();

            ErrorManager.LogError(2, errHeader + "Exiting KillChatServerConnection()");

            // The modal error is shown last, so the window has already been refreshed to its
            // logged-out state when the performer sees it.
            StandardDialogs.ShowError("You have lost connection to the Chat Server (" + serverPublicName + ") and were logged out of the Chat System.", "Logged out");


        }
        // ************************************************************************************
    }
}
