/*
 * Lets the performer pick capture devices, an encoder mode and audio/video parameters, then checks
 * them and builds a Broadcaster.BasicAVSettings result. The constructor fills the combo boxes from
 * DirectShow device enumeration and takes a snapshot of the app's current values. Every encoder,
 * device or auto-configuration change goes through ConfigureInterface, which sets the button
 * visuals and decides which controls are enabled. The private fields aspectRatio, audioChannel,
 * autoConfig and streamConfigAvailable carry state between the click handlers and
 * FinalizeSettings, while combo boxes are read by index into parallel value arrays. On OK,
 * ExamineSetting validates, SettingsChanged compares against the snapshot, and only a confirmed
 * change runs FinalizeSettings and sets DialogResult true, after which Configuration returns the
 * result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using DirectShowLib;
using Common;
using Common.Util;
using Common.Forms;

namespace Performer_Application_v5.x
{
    public partial class SetupAudioVideoForm : Window
    {
        /// <summary>
        /// Source of the snapshot values, and the target of the immediate noise gate and
        /// auto-unmute writes made by the handlers below.
        /// </summary>
        App app;
        /// <summary>
        /// Prefix prepended to the messages passed to ErrorManager.LogError in RetrieveDevices.
        /// </summary>
        string errHeader = "ERR CombinedSetupForm";

        /// <summary>
        /// Filled by RetrieveDevices. comboBoxVideo.SelectedIndex is used directly as an index into
        /// this array, so the two line up only while every enumerated device was added to the combo
        /// box.
        /// </summary>
        DsDevice[] videoDevices;
        /// <summary>
        /// Indexed by comboBoxAudio.SelectedIndex under the same alignment rule as videoDevices.
        /// </summary>
        DsDevice[] audioDevices;

        /// <summary>
        /// Display text for comboBoxBitrate. Index i here matches bitrateValues[i], so both arrays
        /// must keep the same length and order.
        /// </summary>
        string[] bitrateStrings = new string[] {
       "50 kbps", "100 kbps", "150 kbps", "200 kbps", "250 kbps", "300 kbps", "350 kbps", "400 kbps", "450 kbps", "500 kbps", "550 kbps", "600 kbps", "650 kbps", "700 kbps", "750 kbps",
       "800 kbps", "850 kbps", "900 kbps", "950 kbps", "1000 kbps", "1100 kbps", "1200 kbps", "1300 kbps", "1400 kbps", "1500 kbps", "1600 kbps", "1700 kbps", "1800 kbps", "1900 kbps",
            "2000 kbps", "2250 kbps", "2500 kbps", "2750 kbps", "3000 kbps"
        };
        /// <summary>
        /// Video bitrates in kbps, read by the VideoBitrate getter and FinalizeSettings. Steps are
        /// 50 up to 1000, 100 up to 2000, then 250.
        /// </summary>
        int[] bitrateValues = new int[] {
        50, 100, 150, 200, 250, 300, 350, 400, 450, 500, 550, 600, 650, 700, 750,
        800, 850, 900, 950, 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900,
        2000, 2250, 2500, 2750, 3000
        };

        /// <summary>
        /// Shown in comboBoxAudioBitrate. The AudioBitrate setter finds its entry by rebuilding
        /// this exact text from a value in bits per second.
        /// </summary>
        string[] audioBitrateStrings = new string[] {
         "48 kbps", "64 kbps", "96 kbps", "128 kbps"
        };
        /// <summary>
        /// Audio bitrates in bits per second, unlike the kbps video table, and index-aligned with
        /// audioBitrateStrings.
        /// </summary>
        int[] audioBitrateValues = new int[] {
         48000, 64000, 96000, 128000
        };

        string[] aspectRatioStrings = new string[] { "Standard (4:3)", "Widescreen (16:9)" };
        string[] aspectRatioValues = new string[] { "standard", "widescreen" };

        string[] channelsStrings = new string[] { "mono", "stereo" };
        int[] channelsValues = new int[] { 1, 2 };

        string[] fpsStrings = new string[] { "8", "10", "12", "15", "20", "25", "30" };
        /// <summary>
        /// Frame rates index-aligned with fpsStrings. The FrameRate setter's nearest-match search
        /// relies on this ascending order.
        /// </summary>
        int[] fpsValues = new int[] { 8, 10, 12, 15, 20, 25, 30 };
        /// <summary>
        /// Current channel choice, 1 or 2, kept by the mono/stereo handlers. FinalizeSettings and
        /// SettingsChanged read this field, not the button visuals.
        /// </summary>
        int audioChannel = 1;

        /// <summary>
        /// Built only by the instance FinalizeSettings after a confirmed OK. It stays null until
        /// then and is exposed through Configuration.
        /// </summary>
        Broadcaster.BasicAVSettings validSettings;
        /// <summary>
        /// Set by ComboBoxVideo_SelectionChanged from Broadcaster.RetrieveVideoCapabilities. It
        /// decides the warning text, whether a frame rate is required, and which FinalizeSettings
        /// branch runs.
        /// </summary>
        bool streamConfigAvailable = false;
        /// <summary>
        /// Mirror of the auto-configuration checkbox, updated by the AutoConfig setter and
        /// AutoConfigCheckBox_Click. SettingsChanged compares this field, not the checkbox, with
        /// the snapshot.
        /// </summary>
        bool autoConfig = false;

        /// <summary>
        /// Snapshot of the app's values, taken once by SaveOriginalSettings in the constructor.
        /// SettingsChanged compares the controls against these.
        /// </summary>
        string previousVideoDeviceName;
        string previousVideoAspect;
        int previousVideoBitrate;
        int previousVideoFrameRate;
        string previousAudioDeviceName;
        int previousAudioChannel;
        int previousAudioBitrate;
        bool previousAutoUnmute;
        bool previouscheckBoxInternal, previouscheckBoxFMLE, previouscheckBoxExternal;
        bool previousAutoConfig;

        /// <summary>
        /// Current aspect choice, "standard" or "widescreen". The buttons only mirror it, and
        /// FinalizeSettings copies it unchanged into the result.
        /// </summary>
        string aspectRatio;

        /** Single dialog for Audio and Video Options*/

        bool previousEnableNoiseGate;
        /// <summary>
        /// Noise gate snapshot, compared in SettingsChanged. The sliders and checkbox themselves
        /// already write to the app as they change.
        /// </summary>
        double previousNoiseGateThreshold;
        int previousNoiseGateAttack;
        int previousNoiseGateHold;
        bool previousNoiseGateBaselineTest;

        public string VideoDevice
        {
            // Returns the DirectShow device name at the selected index, or an empty string with no
            // selection. The setter selects by matching the name strings that RetrieveDevices
            // added.
            get { return comboBoxVideo.SelectedIndex >= 0 ? videoDevices[comboBoxVideo.SelectedIndex].Name : ""; }
            set { comboBoxVideo.SelectedItem = value; }
        }

        public string AudioDevice
        {
            get { return comboBoxAudio.SelectedIndex >= 0 ? audioDevices[comboBoxAudio.SelectedIndex].Name : ""; }
            set { comboBoxAudio.SelectedItem = value; }
        }

        public int Channels
        {
            get
            {
                // Compares the button's Content by reference with the MonoOff resource object.
                // Showing MonoOff yields 2, and anything else yields 1.
                return MonoAudioButton.Content == FindResource("MonoOff") ? 2 : 1;
            }
            set
            {
                // Keeps audioChannel and both button visuals in step. Any value other than 1,
                // including 0, is treated as stereo.
                if (value == 1)
                {
                    audioChannel = 1;
                    MonoAudioButton.Content = FindResource("MonoOn");
                    StereoAudioButton.Content = FindResource("StereoOff");
                }
                else
                {
                    audioChannel = 2;
                    MonoAudioButton.Content = FindResource("MonoOff");
                    StereoAudioButton.Content = FindResource("StereoOn");
                }
            }
        }

        public string AspectRatio
        {
            get
            {
                // Both buttons show Off while auto-configuration is on. In that case WideOff is
                // read as widescreen, matching the aspectRatio field that auto-configuration
                // forces to widescreen.
                if (WideVideoButton.Content == FindResource("WideOff"))
                {
                    if (AutoConfig)
                    {
                        return "widescreen";
                    }
                    else
                    {
                        return "standard";
                    }
                }
                else
                {
                    return "widescreen";
                }
            }
            set
            {
                // Any string other than "widescreen", including null, selects standard.
                if (value == "widescreen")
                {
                    aspectRatio = "widescreen";
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
                else
                {
                    aspectRatio = "standard";
                    WideVideoButton.Content = FindResource("WideOff");
                    StandardVideoButton.Content = FindResource("StandardOn");
                }
            }
        }

        public int AudioBitrate
        {
            get
            {
                // Falls back to 64000 when nothing is selected.
                return comboBoxAudioBitrate.SelectedIndex >= 0 ? audioBitrateValues[comboBoxAudioBitrate.SelectedIndex] : 64000;
            }
            set
            {
                // Rebuilds the display text from bits per second and looks for an item with
                // exactly that text. For example, 96000 becomes "96 kbps" and is found, while
                // 100000 gives "100 kbps", finds nothing and selects index 0 (48 kbps). Integer
                // division drops the remainder, so 64500 also matches "64 kbps".
                String tempStringValue = (value / 1000) + " kbps";
                bool indexFound = false;
                for (int i = 0; i < comboBoxAudioBitrate.Items.Count; i++)
                {
                    if (comboBoxAudioBitrate.Items[i].ToString().CompareTo(tempStringValue) == 0)
                    {
                        indexFound = true;
                        comboBoxAudioBitrate.SelectedIndex = i;
                        break;
                    }
                }
                if (!indexFound) comboBoxAudioBitrate.SelectedIndex = 0;
            }
        }

        public int VideoBitrate
        {
            get
            {
                // Falls back to 800 kbps when nothing is selected.
                return comboBoxBitrate.SelectedIndex >= 0 ? bitrateValues[comboBoxBitrate.SelectedIndex] : 800;
            }
            set
            {
                bool indexFound = false;
                // Rounds down to a multiple of 50, then clamps at 50. For example, 1234 becomes
                // 1200 and is found, and 30 becomes 0 and then 50. A rounded value absent from the
                // table, such as 1050 between the 1000 and 1100 entries, falls through to index 0,
                // which is 50 kbps.
                int roundedValue = value - value % 50;
                if (roundedValue < 50) roundedValue = 50;
                for (int i = 0; i < bitrateValues.Length; i++)
                {
                    if (bitrateValues[i] == (roundedValue))
                    {
                        indexFound = true;
                        comboBoxBitrate.SelectedIndex = i;
                        break;
                    }
                }
                if (!indexFound) comboBoxBitrate.SelectedIndex = 0;
            }
        }

        public int FrameRate
        {
            get
            {
                return comboBoxFPS.SelectedIndex >= 0 ? fpsValues[comboBoxFPS.SelectedIndex] : 30;
            }
            set
            {
                bool indexFound = false;
                for (int i = 0; i < fpsValues.Length; i++)
                {
                    if (fpsValues[i] == value)
                    {
                        indexFound = true;
                        comboBoxFPS.SelectedIndex = i;
                        break;
                    }
                }
                // With no exact match, the first larger entry is chosen; for example, 18 selects
                // 20. A value above 30 matches nothing, so index 0 (8 fps) is selected.
                if (!indexFound)
                {
                    for (int i = 0; i < fpsValues.Length; i++)
                    {
                        if (value < fpsValues[i])
                        {
                            indexFound = true;
                            comboBoxFPS.SelectedIndex = i;
                            break;
                        }
                    }
                }
                if (!indexFound) comboBoxFPS.SelectedIndex = 0;
            }
        }

        public bool AutoUnmuteAudio
        {
            get
            {
                return (checkBoxAutoUnmute.IsChecked.Value) ? true : false;
            }
            set
            {
                checkBoxAutoUnmute.IsChecked = value;
            }
        }

        /// <summary>
        /// The three encoder checkboxes are kept mutually exclusive by Broadcaster_Click and
        /// ConfigureInterface, not by these setters. Setting one true here does not clear the
        /// others.
        /// </summary>
        public bool BuiltInBroadcasterChecked
        {
            get
            {
                return (checkBoxInternal.IsChecked.Value) ? true : false;
            }
            set
            {
                checkBoxInternal.IsChecked = value;
            }
        }

        public bool FMLEBroadcasterChecked
        {
            get
            {
                return (checkBoxFMLE.IsChecked.Value) ? true : false;
            }
            set
            {
                checkBoxFMLE.IsChecked = value;
            }
        }

        public bool ExternalBroadcasterChecked
        {
            get
            {
                return (checkBoxExternal.IsChecked.Value) ? true : false;
            }
            set
            {
                checkBoxExternal.IsChecked = value;
            }
        }

        public bool AutoConfig
        {
            get
            {
                return (checkBoxAutoConf.IsChecked.Value) ? true : false;
            }
            set
            {
                // Also updates the autoConfig field, because SettingsChanged compares the field.
                // Setting IsChecked in code does not raise Click, so AutoConfigCheckBox_Click and
                // ConfigureInterface do not run.
                autoConfig = value;
                checkBoxAutoConf.IsChecked = value;
            }
        }

        public bool EnableNoiseGateMenu
        {
            get
            {
                return (noiseGateCheckBox.IsChecked.Value) ? true : false;
            }
            set
            {
                noiseGateCheckBox.IsChecked = value;
            }
        }

        public double ThresholdNoiseGateMenu
        {
            get
            {
                return thresholdSlider.Value;
            }
            set
            {
                // Assigning the slider raises thresholdSlider_ValueChanged when the value differs,
                // which writes the value to the app immediately.
                thresholdSlider.Value = value;
            }
        }

        public int AttackNoiseGateMenu
        {
            get
            {
                // Convert.ToInt32 rounds the slider's double to the nearest integer, with halves
                // going to the even number: 2.5 gives 2 and 3.5 gives 4.
                return System.Convert.ToInt32(attackSlider.Value);
            }
            set
            {
                attackSlider.Value = value;
            }
        }

        public int HoldNoiseGateMenu
        {
            get
            {
                return System.Convert.ToInt32(holdSlider.Value);
            }
            set
            {
                holdSlider.Value = value;
            }
        }

        public bool EnableNoiseGateBaselineTestMenu
        {
            get
            {
                return (baselineTestCheckBox.IsChecked.Value) ? true : false;
            }
            set
            {
                baselineTestCheckBox.IsChecked = value;
            }
        }
        public Broadcaster.BasicAVSettings Configuration
        {
            get
            {
                // Null until a confirmed OK has run FinalizeSettings.
                return validSettings;
            }
        }

        // Delegate for the configure Interface
        private delegate void ConfigureInterfaceDelegate(bool? useFFMPEG, bool? useFMLE, bool? useExternal);

        public SetupAudioVideoForm(App app)
        {
            InitializeComponent();

            // Centers the dialog on the main window, which is made its owner on the next line.
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.Owner = System.Windows.Application.Current.MainWindow;
            this.app = app;

            // Item sources are set before devices load and before any property setter can run,
            // since the AudioBitrate setter searches these items.
            comboBoxBitrate.ItemsSource = bitrateStrings;
            comboBoxAudioBitrate.ItemsSource = audioBitrateStrings;
            comboBoxFPS.ItemsSource = fpsStrings;

            // Devices are listed first. Then the app's current values are saved for later
            // comparison by SettingsChanged.
            RetrieveDevices();
            SaveOriginalSettings();
        }

        private void RetrieveDevices()
        {
            // VIDEO DEVICES
            videoDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

            // A null result leaves the combo box empty and reports the failure both to the log and
            // to the user. Entries that are null or unnamed are skipped.
            if (videoDevices != null)
            {
                foreach (DsDevice dev in videoDevices)
                {
                    if (dev != null && dev.Name != null)
                    {
                        comboBoxVideo.Items.Add(dev.Name);
                    }
                }
            }
            else
            {
                String message = "Error getting video devices";
                ErrorManager.LogError(1, errHeader + message);
                StandardDialogs.ShowError(message, "Error", null);
            }

            // AUDIO DEVICES
            audioDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
            // Same handling for audio inputs.
            if (audioDevices != null)
            {
                foreach (DsDevice dev in audioDevices)
                {
                    if (dev != null && dev.Name != null)
                    {
                        comboBoxAudio.Items.Add(dev.Name);
                    }
                }
            }
            else
            {
                String message = "Error getting audio devices";
                ErrorManager.LogError(1, errHeader + message);
                StandardDialogs.ShowError(message, "Error", null);
            }
        }

        /// <summary>
        /// Save settings before anything is changed
        /// </summary>
        private void SaveOriginalSettings()
        {
            // Reads from the app, not from the controls, so the snapshot reflects the stored
            // configuration at construction time.
            previousVideoDeviceName = app.VideoDeviceName;
            previousVideoAspect = app.AspectRatio;
            previousVideoBitrate = app.VideoBitrate;
            previousVideoFrameRate = app.FrameRate;
            previousAudioDeviceName = app.AudioDeviceName;
            previousAudioChannel = app.Channels;
            previousAudioBitrate = app.AudioBitrate;
            previousAutoUnmute = app.AutoUnmuteAudio;
            previouscheckBoxInternal = app.UseFFMPEG;
            previouscheckBoxFMLE = app.UseFMLE;
            previouscheckBoxExternal = app.UseExternal;
            previousAutoConfig = app.AutoConfig;
            previousEnableNoiseGate = app.EnableNoiseGate;
            previousNoiseGateBaselineTest = app.EnableNoiseGateBaselineTest;
            previousNoiseGateThreshold = app.NoiseGateThreshold;
            previousNoiseGateAttack = app.NoiseGateAttack;
            previousNoiseGateHold = app.NoiseGateHold;
        }

        /// <summary>
        /// Verifies that the combination of settings is sufficient to setup the broadcaster.
        /// </summary>
        /// <returns></returns>
        private bool ExamineSetting(out string missingConfigs)
        {
            missingConfigs = "";
            bool settingOK;

            // Only the built-in encoder needs the full check. FMLE and External both fall to the
            // device-only check.
            if (checkBoxInternal.IsChecked.Value)
            {
                settingOK = SanityCheckFFMPEGSettings(out missingConfigs);
            }
            else // FMLE
            {
                settingOK = SanityCheckFMLESettings(out missingConfigs);
            }

            return settingOK;
        }

        private bool SanityCheckFMLESettings(out string missingConfigs)
        {
            bool settingOK = true;
            missingConfigs = "";

            // Each missing item appends a line break, a dash, a tab and its name, so the caller
            // can append the whole string to its message. If both devices are missing, this gives
            // two such lines.
            if (comboBoxVideo.SelectedItem == null)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tDevice (Video)";
            }

            if (comboBoxAudio.SelectedItem == null)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tDevice (Audio)";
            }

            return settingOK;
        }

        private bool SanityCheckFFMPEGSettings(out string missingConfigs)
        {
            bool settingOK = true;
            missingConfigs = "";

            // Frame rate is required only when the device exposes stream configuration and
            // auto-configuration is off. Video bitrate is likewise waived under
            // auto-configuration, but both devices and the audio bitrate are always required.
            if (streamConfigAvailable == true && comboBoxFPS.SelectedItem == null && checkBoxAutoConf.IsChecked != true)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tFrame Rate (Video)";
            }

            if (comboBoxVideo.SelectedItem == null)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tDevice (Video)";
            }

            if (comboBoxBitrate.SelectedItem == null)
            {
                if (!checkBoxAutoConf.IsChecked.Value)
                {
                    settingOK = false;
                    missingConfigs += "\r\n-\tBitrate (Video)";
                }
            }

            if (comboBoxAudio.SelectedItem == null)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tDevice (Audio)";
            }

            if (comboBoxAudioBitrate.SelectedItem == null)
            {
                settingOK = false;
                missingConfigs += "\r\n-\tBitrate (Audio)";
            }

            return settingOK;
        }

        /// <summary>
        /// Updates the interface according to the settings received
        /// </summary>
        /// <param name="useFFMPEG"></param>
        /// <param name="useFMLE"></param>
        public void ConfigureInterface(bool? useFFMPEG, bool? useFMLE, bool? useExternal)
        {
            // Off the UI thread, the method re-invokes itself synchronously through the dispatcher
            // and returns. The rest therefore always runs on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ConfigureInterfaceDelegate(this.ConfigureInterface), new object[] { useFFMPEG, useFMLE, useExternal });
                return;
            }

            // While the app is on chat, FMLE and External cannot be chosen. Further down, the
            // video device and frame rate are locked too.
            checkBoxFMLE.IsEnabled = !app.IsOnChat;//turn off buttons when attending chat
            checkBoxExternal.IsEnabled = !app.IsOnChat;

            // useFFMPEG is tested first, so the built-in layout wins if several flags are true.
            // With all three false, nothing below changes.
            if (useFFMPEG.Value)
            {
                // Restores the button visuals from the aspectRatio and audioChannel fields before
                // the auto-configuration block can override them.
                if (aspectRatio == "standard")
                {
                    StandardVideoButton.Content = FindResource("StandardOn");
                    WideVideoButton.Content = FindResource("WideOff");
                }
                else
                {
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
                if (audioChannel == 1)
                {
                    MonoAudioButton.Content = FindResource("MonoOn");
                    StereoAudioButton.Content = FindResource("StereoOff");
                }
                else
                {
                    StereoAudioButton.Content = FindResource("StereoOn");
                    MonoAudioButton.Content = FindResource("MonoOff");
                }

                // Forces the built-in checkbox on and the others off, so exactly one encoder stays
                // checked.
                checkBoxInternal.IsChecked = true;
                checkBoxFMLE.IsChecked = false;
                checkBoxExternal.IsChecked = false;

                checkBoxAutoUnmute.IsEnabled = true;
                checkBoxAutoConf.IsEnabled = true;

                comboBoxVideo.IsEnabled = !app.IsOnChat;
                // Manual video and audio choices are enabled only while auto-configuration is off.
                // The frame rate also needs the app not to be on chat.
                WideVideoButton.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;
                StandardVideoButton.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;
                comboBoxFPS.IsEnabled = !checkBoxAutoConf.IsChecked.Value && !app.IsOnChat;
                comboBoxBitrate.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;

                comboBoxAudio.IsEnabled = true;
                MonoAudioButton.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;
                StereoAudioButton.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;
                comboBoxAudioBitrate.IsEnabled = checkBoxAutoConf.IsChecked.Value ? false : true;
                // Under auto-configuration, both button pairs show Off and the fields are forced
                // to widescreen and mono. This is what the AspectRatio getter and FinalizeSettings
                // expect.
                if (checkBoxAutoConf.IsChecked.Value)
                {
                    MonoAudioButton.Content = FindResource("MonoOff");
                    StereoAudioButton.Content = FindResource("StereoOff");
                    audioChannel = 1;
                    WideVideoButton.Content = FindResource("WideOff");
                    StandardVideoButton.Content = FindResource("StandardOff");
                    aspectRatio = "widescreen";
                }

                // Cleared first because the branches below append with +=.
                labelErrorText.Text = "";

                // Without stream configuration, the user is told to set the resolution in the
                // device software. OK stays enabled in every branch, so this text is advisory
                // only.
                if (!streamConfigAvailable && checkBoxAutoConf.IsChecked != true)
                {
                    labelErrorText.Visibility = System.Windows.Visibility.Visible;
                    labelErrorText.Text += "The currently selected video device does not allow you to choose an input resolution. You'll need to set it in the device software, and make sure the fps value matches what is chosen here.";
                    buttonOK.IsEnabled = true;

                }
                else // stream config available
                {
                    if (checkBoxAutoConf.IsChecked.Value)
                    {
                        labelErrorText.Visibility = System.Windows.Visibility.Visible;
                        labelErrorText.Text += "Some settings have been disabled because the automatic configuration option will choose it for you";
                        buttonOK.IsEnabled = true;
                    }
                    else
                    {
                        labelErrorText.Text = "";
                        labelErrorText.Visibility = System.Windows.Visibility.Hidden;
                        buttonOK.IsEnabled = true;
                    }
                }
            }
            else
            {
                if (useFMLE.Value)
                {
                    // FMLE mode forces widescreen and mono with all visuals Off, and leaves only
                    // the two device combo boxes enabled. This matches the device-only check in
                    // SanityCheckFMLESettings.
                    aspectRatio = "widescreen";
                    audioChannel = 1;
                    WideVideoButton.Content = FindResource("WideOff");
                    StandardVideoButton.Content = FindResource("StandardOff");
                    MonoAudioButton.Content = FindResource("MonoOff");
                    StereoAudioButton.Content = FindResource("StereoOff");

                    checkBoxFMLE.IsChecked = true;
                    checkBoxInternal.IsChecked = false;
                    checkBoxExternal.IsChecked = false;

                    comboBoxVideo.IsEnabled = true;
                    WideVideoButton.IsEnabled = false;
                    StandardVideoButton.IsEnabled = false;
                    comboBoxFPS.IsEnabled = false;
                    comboBoxBitrate.IsEnabled = false;

                    comboBoxAudio.IsEnabled = true;
                    MonoAudioButton.IsEnabled = false;
                    StereoAudioButton.IsEnabled = false;
                    comboBoxAudioBitrate.IsEnabled = false;

                    checkBoxAutoConf.IsEnabled = false;
                    checkBoxAutoUnmute.IsEnabled = false;

                    labelErrorText.Text = "When using FMLE, only audio/video devices must be chosen.";
                    labelErrorText.Visibility = System.Windows.Visibility.Visible;
                    buttonOK.IsEnabled = true;
                }
                else if (useExternal.Value)
                {
                    // Same layout as FMLE, for the external encoder.
                    aspectRatio = "widescreen";
                    audioChannel = 1;
                    WideVideoButton.Content = FindResource("WideOff");
                    StandardVideoButton.Content = FindResource("StandardOff");
                    MonoAudioButton.Content = FindResource("MonoOff");
                    StereoAudioButton.Content = FindResource("StereoOff");

                    checkBoxExternal.IsChecked = true;
                    checkBoxInternal.IsChecked = false;
                    checkBoxFMLE.IsChecked = false;

                    comboBoxVideo.IsEnabled = true;
                    WideVideoButton.IsEnabled = false;
                    StandardVideoButton.IsEnabled = false;
                    comboBoxFPS.IsEnabled = false;
                    comboBoxBitrate.IsEnabled = false;

                    comboBoxAudio.IsEnabled = true;
                    MonoAudioButton.IsEnabled = false;
                    StereoAudioButton.IsEnabled = false;
                    comboBoxAudioBitrate.IsEnabled = false;

                    checkBoxAutoConf.IsEnabled = false;
                    checkBoxAutoUnmute.IsEnabled = false;

                    labelErrorText.Text = "When using External, only audio/video devices must be chosen.";
                    labelErrorText.Visibility = System.Windows.Visibility.Visible;
                    buttonOK.IsEnabled = true;
                }
            }
            this.Refresh();
        }


        private bool SettingsChanged()
        {
            bool settingChanged = false;

            // Compares the selected names with the snapshot. SelectedItem.ToString() needs a
            // selection in both combo boxes, which ExamineSetting has required before this runs.
            if (comboBoxVideo.SelectedItem.ToString() != previousVideoDeviceName) settingChanged = true;
            if (comboBoxAudio.SelectedItem.ToString() != previousAudioDeviceName) settingChanged = true;
            if (this.aspectRatio != previousVideoAspect) settingChanged = true;
            if (this.audioChannel != previousAudioChannel) settingChanged = true;
            // Looks values up through the parallel tables and compares them with the snapshot as
            // decimal text, so 800 and 800 compare equal as "800".
            if (bitrateValues[comboBoxBitrate.SelectedIndex].ToString() != previousVideoBitrate.ToString()) settingChanged = true;
            if (fpsValues[comboBoxFPS.SelectedIndex].ToString() != previousVideoFrameRate.ToString()) settingChanged = true;
            if (audioBitrateValues[comboBoxAudioBitrate.SelectedIndex].ToString() != previousAudioBitrate.ToString()) settingChanged = true;
            if (this.autoConfig != previousAutoConfig) settingChanged = true;

            // Every check still runs after the first difference, so each encoder checkbox that
            // differs is written to the console.
            if (checkBoxAutoUnmute.IsChecked != previousAutoUnmute) settingChanged = true;
            if (checkBoxInternal.IsChecked != previouscheckBoxInternal)
            {
                System.Console.WriteLine("Settings changed at BuiltInBroadcaster_Click");
                settingChanged = true;
            }
            if (checkBoxFMLE.IsChecked != previouscheckBoxFMLE)
            {
                System.Console.WriteLine("Settings changed at FMLEBroadcaster_Click");
                settingChanged = true;
            }
            if (checkBoxExternal.IsChecked != previouscheckBoxExternal)
            {
                System.Console.WriteLine("Settings changed at ExternalBroadcaster_Click");
                settingChanged = true;
            }
            if (noiseGateCheckBox.IsChecked != previousEnableNoiseGate) settingChanged = true;
            if (baselineTestCheckBox.IsChecked != previousNoiseGateBaselineTest) settingChanged = true;
            // The threshold is compared as a double, while attack and hold are compared after the
            // same rounding the properties use.
            if (thresholdSlider.Value != previousNoiseGateThreshold) settingChanged = true;
            if (System.Convert.ToInt32(attackSlider.Value) != previousNoiseGateAttack) settingChanged = true;
            if (System.Convert.ToInt32(holdSlider.Value) != previousNoiseGateHold) settingChanged = true;

            return settingChanged;
        }

        private void FinalizeSettings()
        {
            // Fills every field from the controls first, with fallbacks of 48000, 800 and 20 fps
            // for missing selections. The encoder branch below then overwrites the fields that
            // mode decides.
            validSettings = new Broadcaster.BasicAVSettings();
            validSettings.aspectRatio = aspectRatio;
            validSettings.audioBitrate = comboBoxAudioBitrate.SelectedIndex >= 0 ? audioBitrateValues[comboBoxAudioBitrate.SelectedIndex] : 48000;
            validSettings.audioDeviceName = comboBoxAudio.SelectedIndex >= 0 ? audioDevices[comboBoxAudio.SelectedIndex].Name : "";
            validSettings.autoConfig = checkBoxAutoConf.IsChecked.Value;
            validSettings.autoUnmuteAudio = checkBoxAutoUnmute.IsChecked.Value;
            validSettings.bitrate = comboBoxBitrate.SelectedIndex >= 0 ? bitrateValues[comboBoxBitrate.SelectedIndex] : 800;
            validSettings.outputFPS = comboBoxFPS.SelectedIndex >= 0 ? fpsValues[comboBoxFPS.SelectedIndex] : 20;
            // -1 stays in the result for FMLE, External and auto-configured built-in modes. Only a
            // manual built-in setup gets a computed interval.
            validSettings.captureInterval = -1;
            validSettings.channels = audioChannel;
            validSettings.streamConfigAvailable = false;
            validSettings.useFFMPEG = checkBoxInternal.IsChecked.Value;
            validSettings.useFMLE = checkBoxFMLE.IsChecked.Value;
            validSettings.videoDeviceName = comboBoxVideo.SelectedIndex >= 0 ? videoDevices[comboBoxVideo.SelectedIndex].Name : "";

            // Reads the device arrays at the selected indexes directly, relying on the device
            // selections ExamineSetting required.
            DsDevice vidDevice = videoDevices[comboBoxVideo.SelectedIndex];
            DsDevice audDevice = audioDevices[comboBoxAudio.SelectedIndex];
            // FMLE and External keep the defaults above, except for the device names and encoder
            // flags.
            if (checkBoxFMLE.IsChecked.Value)
            {
                validSettings.videoDeviceName = vidDevice.Name;
                validSettings.audioDeviceName = audDevice.Name;
                validSettings.useFMLE = true;
                validSettings.useExternal = false;
                validSettings.useFFMPEG = false;
            }
            else if (checkBoxExternal.IsChecked.Value)
            {
                validSettings.videoDeviceName = vidDevice.Name;
                validSettings.audioDeviceName = audDevice.Name;
                validSettings.useExternal = true;
                validSettings.useFFMPEG = false;
                validSettings.useFMLE = false;
            }
            else // FFMPEG
            {
                bool autoUnmute = checkBoxAutoUnmute.IsChecked.Value;
                // Under auto-configuration, the manual choices are replaced by 800 kbps, mono,
                // 48000 bits per second and 20 fps.
                int bitrate = (checkBoxAutoConf.IsChecked.Value == false) ? bitrateValues[comboBoxBitrate.SelectedIndex] : 800;
                int channels = (checkBoxAutoConf.IsChecked.Value == false) ? audioChannel : 1;
                int audioBitrate = (checkBoxAutoConf.IsChecked.Value == false) ? audioBitrateValues[comboBoxAudioBitrate.SelectedIndex] : 48000;
                int outFPS = (checkBoxAutoConf.IsChecked.Value == false) ? fpsValues[comboBoxFPS.SelectedIndex] : 20; //we are fixing only to 20 FPS

                // Both branches produce the same values. streamConfigAvailable is copied from the
                // last video selection.
                if (!streamConfigAvailable)
                {
                    validSettings.videoDeviceName = vidDevice.Name;
                    validSettings.audioDeviceName = audDevice.Name;
                    validSettings.bitrate = bitrate;
                    validSettings.channels = (checkBoxAutoConf.IsChecked.Value) ? 1 : channels;
                    validSettings.audioBitrate = audioBitrate;
                    validSettings.streamConfigAvailable = streamConfigAvailable;
                    validSettings.outputFPS = outFPS;
                    // For a manual setup, the interval is 1e7 divided by the frame rate and
                    // truncated. For example, 30 fps gives 333333 and 8 fps gives 1250000.
                    validSettings.captureInterval = (checkBoxAutoConf.IsChecked.Value) ? -1 : (long)(1e7 / outFPS);
                    validSettings.autoUnmuteAudio = autoUnmute;
                    validSettings.useFFMPEG = true;
                    validSettings.useFMLE = false;
                    validSettings.useExternal = false;
                    validSettings.autoConfig = checkBoxAutoConf.IsChecked.Value;
                }
                else
                {
                    //Video and Audio Device Selected
                    validSettings.videoDeviceName = vidDevice.Name;
                    validSettings.audioDeviceName = audDevice.Name;
                    validSettings.outputFPS = (checkBoxAutoConf.IsChecked.Value) ? 20 : outFPS;
                    validSettings.captureInterval = (checkBoxAutoConf.IsChecked.Value) ? -1 : (long)(1e7 / outFPS);
                    validSettings.bitrate = (checkBoxAutoConf.IsChecked.Value) ? 800 : bitrate;
                    validSettings.channels = (checkBoxAutoConf.IsChecked.Value) ? 1 : channels;
                    validSettings.audioBitrate = (checkBoxAutoConf.IsChecked.Value) ? 48000 : audioBitrate;
                    validSettings.streamConfigAvailable = streamConfigAvailable;
                    validSettings.useFFMPEG = true;
                    validSettings.useFMLE = false;
                    validSettings.useExternal = false;
                    validSettings.autoUnmuteAudio = autoUnmute;
                    validSettings.autoConfig = checkBoxAutoConf.IsChecked.Value;
                }
            }
        }

        public static void FinalizeSettings(Broadcaster.BasicAVSettings settings, out Broadcaster.BasicAVSettings validSettings)
        {
            // Rebuilds a settings record from stored values without any dialog. It copies every
            // field, then matches the stored device names against the devices present now.
            validSettings = new Broadcaster.BasicAVSettings();
            validSettings = new Broadcaster.BasicAVSettings();
            validSettings.aspectRatio = settings.aspectRatio;
            validSettings.audioBitrate = settings.audioBitrate;
            validSettings.audioDeviceName = settings.audioDeviceName;
            validSettings.autoConfig = settings.autoConfig;
            validSettings.autoUnmuteAudio = settings.autoUnmuteAudio;
            validSettings.bitrate = settings.bitrate;
            validSettings.outputFPS = settings.outputFPS;
            validSettings.captureInterval = -1;
            validSettings.channels = settings.channels;
            validSettings.streamConfigAvailable = false;
            validSettings.useFFMPEG = settings.useFFMPEG;
            validSettings.useFMLE = settings.useFMLE;
            validSettings.useExternal = settings.useExternal;
            validSettings.videoDeviceName = settings.videoDeviceName;

            DsDevice[] videoDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            DsDevice[] audioDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);

            DsDevice vidDevice = null;
            DsDevice audDevice = null;
            // Names match when CompareTo returns zero, and the first match wins. With no match,
            // the device stays null and the stored name is kept.
            foreach (DsDevice dev in videoDevices)
            {
                if (dev.Name.CompareTo(settings.videoDeviceName) == 0)
                {
                    vidDevice = dev;
                    break;
                }
            }
            foreach (DsDevice dev in audioDevices)
            {
                if (dev.Name.CompareTo(settings.audioDeviceName) == 0)
                {
                    audDevice = dev;
                    break;
                }
            }

            // FMLE and External settings return here as a plain copy, with captureInterval -1 and
            // streamConfigAvailable false.
            if (settings.useFMLE || settings.useExternal)
            {
                return;
            }

            bool autoUnmute = settings.autoUnmuteAudio;
            int bitrate = settings.bitrate;
            int channels = settings.channels;
            int audioBitrate = settings.audioBitrate;
            int outFPS = settings.outputFPS;

            // Whether the current video device has stream configuration decides
            // streamConfigAvailable. Otherwise both branches copy the same values, set useFFMPEG
            // true and clear the FMLE and External flags.
            if (Broadcaster.HasIAMStreamConfig(vidDevice))
            {
                validSettings.videoDeviceName = vidDevice?.Name ?? settings.videoDeviceName;
                validSettings.audioDeviceName = audDevice?.Name ?? settings.audioDeviceName;
                validSettings.bitrate = bitrate;
                validSettings.channels = channels;
                validSettings.audioBitrate = audioBitrate;
                validSettings.streamConfigAvailable = true;
                validSettings.outputFPS = outFPS;
                validSettings.captureInterval = -1;
                validSettings.autoUnmuteAudio = autoUnmute;
                validSettings.useFFMPEG = true;
                validSettings.useFMLE = false;
                validSettings.useExternal = false;
                validSettings.autoConfig = settings.autoConfig;
            }
            else
            {
                validSettings.videoDeviceName = vidDevice?.Name ?? settings.videoDeviceName;
                validSettings.audioDeviceName = audDevice?.Name ?? settings.audioDeviceName;
                validSettings.outputFPS = settings.outputFPS;
                validSettings.captureInterval = -1;
                validSettings.bitrate = settings.bitrate;
                validSettings.channels = settings.channels;
                validSettings.audioBitrate = settings.audioBitrate;
                validSettings.streamConfigAvailable = false;
                validSettings.useFFMPEG = true;
                validSettings.useFMLE = false;
                validSettings.useExternal = false;
                validSettings.autoUnmuteAudio = autoUnmute;
                validSettings.autoConfig = settings.autoConfig;
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // verify settings

            string missingConfigs = "";
            // Validation runs first so that SettingsChanged can rely on both devices being
            // selected.
            bool settingOK = ExamineSetting(out missingConfigs);

            if (!settingOK)
            {
                StandardDialogs.ShowError("Some settings need to be chosen before continuing." + Environment.NewLine
               + "You need to chose values for:" + missingConfigs, "Settings Incomplete", null);
                return;
            }

            // Only a confirmed change builds the result and sets DialogResult true. Cancelling the
            // prompt keeps the dialog open, and closing with no change leaves Configuration as it
            // was.
            if (SettingsChanged())
            {
                string message = "Do you want to apply the changes you've made?";
                string title = "Apply Settings?";
                MessageBoxButton buttons = MessageBoxButton.OKCancel;
                MessageBoxImage icon = MessageBoxImage.Question;

                if (System.Windows.MessageBox.Show(message, title, buttons, icon) == MessageBoxResult.OK)
                {
                    // The wait message is shown before FinalizeSettings runs.
                    labelErrorText.Visibility = Visibility.Visible;
                    labelErrorText.FontSize = 16;
                    labelErrorText.Text = String.Format("{0}{1}{2}{3}", "Please wait.........", "\n", "The Audio and Video Settings are being updated!", "");
                    this.Refresh();
                    FinalizeSettings();
                    this.DialogResult = true;
                    this.Close();
                    return;
                }
                else
                {
                    return;
                }
            }
            this.Close();
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and reports false to the
            // caller.
            this.DialogResult = false;
        }

        private void ComboBoxVideo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Probes the new device's capabilities. The result sets streamConfigAvailable for
            // ConfigureInterface and FinalizeSettings.
            DsDevice vidDevice = videoDevices[comboBoxVideo.SelectedIndex];
            ArrayList capabilities;
            if (vidDevice != null)
            {
                bool gotCapabilities = Broadcaster.RetrieveVideoCapabilities(vidDevice, out capabilities);
                if (!gotCapabilities)
                {
                    streamConfigAvailable = false;
                }
                else
                {
                    streamConfigAvailable = true;
                }
            }

            // For device names containing "Split" or the other listed substrings, a simulated
            // click on the wide button runs VideoButton_Click. For these names, that handler
            // always leaves widescreen selected.
            if (VideoDevice.Contains("ManyCam") || VideoDevice.Contains("SplitCam") || VideoDevice.Contains("Splitter") || VideoDevice.Contains("Split"))
            {
                WideVideoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }

            // Refreshes the layout for the current encoder so that the stream-configuration
            // warning matches the new device.
            this.ConfigureInterface(checkBoxInternal.IsChecked, checkBoxFMLE.IsChecked, checkBoxExternal.IsChecked);
        }

        /// <summary>
        /// Does nothing because selections are read on demand by the properties and
        /// FinalizeSettings. The same holds for the empty bitrate and frame rate handlers below.
        /// </summary>
        private void ComboBoxAudio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void VideoButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons share this handler, which decides from the wide button's current visual
            // rather than from which button was clicked.
            if (VideoDevice.Contains("ManyCam") || VideoDevice.Contains("SplitCam") || VideoDevice.Contains("Splitter") || VideoDevice.Contains("Split"))
            {
                if (WideVideoButton.Content == FindResource("WideOff"))
                {
                    aspectRatio = "widescreen";
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
                else
                {
                    aspectRatio = "widescreen";
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
            }
            else // if not ManyCam, or SplitCam, or Splitter
            {
                // Otherwise a click flips between the two choices. For example, WideOff becomes
                // WideOn with aspectRatio set to "widescreen".
                if (WideVideoButton.Content == FindResource("WideOff"))
                {
                    aspectRatio = "widescreen";
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
                else
                {
                    aspectRatio = "standard";
                    WideVideoButton.Content = FindResource("WideOff");
                    StandardVideoButton.Content = FindResource("StandardOn");
                }
            }
        }

        private void AudioButton_Click(object sender, RoutedEventArgs e)
        {
            // Like VideoButton_Click, this toggles on the mono button's visual regardless of which
            // button was clicked. Under auto-configuration both buttons show Off, so the first
            // click selects mono.
            if (MonoAudioButton.Content == FindResource("MonoOff"))
            {
                audioChannel = 1;
                MonoAudioButton.Content = FindResource("MonoOn");
                StereoAudioButton.Content = FindResource("StereoOff");
            }
            else
            {
                audioChannel = 2;
                MonoAudioButton.Content = FindResource("MonoOff");
                StereoAudioButton.Content = FindResource("StereoOn");
            }
        }

        private void ComboBoxBitrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ComboBoxFPS_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ComboBoxAudioBitrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        // Delegate for the auto config click
        private delegate void ConfigureAutoConfigDelegate(object sender, RoutedEventArgs e);

        private void AutoConfigCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Off the UI thread, the handler re-invokes itself synchronously through the
            // dispatcher and returns.
            if (!this.Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new ConfigureAutoConfigDelegate(this.AutoConfigCheckBox_Click), new object[] { sender, e });
                return;
            }

            // Checking forces widescreen and mono into the fields before ConfigureInterface, which
            // then disables the manual controls.
            if (checkBoxAutoConf.IsChecked == true)
            {
                aspectRatio = "widescreen";
                audioChannel = 1;
                autoConfig = true;
                WideVideoButton.Content = FindResource("WideOff");
                StandardVideoButton.Content = FindResource("StandardOff");
                MonoAudioButton.Content = FindResource("MonoOff");
                StereoAudioButton.Content = FindResource("StereoOff");
                this.ConfigureInterface(checkBoxInternal.IsChecked, checkBoxFMLE.IsChecked, checkBoxExternal.IsChecked);
            }
            else
            {
                autoConfig = false;
                // Unchecking restores the visuals from the fields. Checking had set these to
                // widescreen and mono, so after a check-uncheck cycle the buttons show widescreen
                // and mono.
                if (aspectRatio == "standard")
                {
                    StandardVideoButton.Content = FindResource("StandardOn");
                    WideVideoButton.Content = FindResource("WideOff");
                }
                else
                {
                    WideVideoButton.Content = FindResource("WideOn");
                    StandardVideoButton.Content = FindResource("StandardOff");
                }
                if (audioChannel == 1)
                {
                    MonoAudioButton.Content = FindResource("MonoOn");
                    StereoAudioButton.Content = FindResource("StereoOff");
                }
                else
                {
                    StereoAudioButton.Content = FindResource("StereoOn");
                    MonoAudioButton.Content = FindResource("MonoOff");
                }
                this.ConfigureInterface(checkBoxInternal.IsChecked, checkBoxFMLE.IsChecked, checkBoxExternal.IsChecked);
            }
        }

        private void CheckBoxAutoUnmute_Click(object sender, RoutedEventArgs e)
        {
            // Writes to the app at once, before OK, unlike the capture settings.
            if (checkBoxAutoUnmute.IsChecked == true)
            {
                app.AutoUnmuteAudio = true;
            }
            else
            {
                app.AutoUnmuteAudio = false;
            }
        }

        private void Broadcaster_Click(object sender, RoutedEventArgs e)
        {
            // Makes the three encoder checkboxes act like radio buttons. The clicked one is forced
            // checked even if the click unchecked it, and the other two are cleared.
            CheckBox sndr = (CheckBox)sender;
            if (sndr == checkBoxInternal)
            {
                checkBoxInternal.IsChecked = true;
                checkBoxFMLE.IsChecked = false;
                checkBoxExternal.IsChecked = false;
            }
            else if (sndr == checkBoxFMLE)
            {
                checkBoxFMLE.IsChecked = true;
                checkBoxInternal.IsChecked = false;
                checkBoxExternal.IsChecked = false;
            }
            else // checkBoxExternal
            {
                checkBoxExternal.IsChecked = true;
                checkBoxFMLE.IsChecked = false;
                checkBoxInternal.IsChecked = false;
            }
            this.ConfigureInterface(checkBoxInternal.IsChecked, checkBoxFMLE.IsChecked, checkBoxExternal.IsChecked);
        }

        private void CheckBoxAutoConf_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void noiseGateCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Writes to the app at once, not on OK.
            if (noiseGateCheckBox.IsChecked == true)
            {
                app.EnableNoiseGate = true;
            }
            else
            {
                app.EnableNoiseGate = false;
            }
        }

        /// <summary>
        /// Every slider movement writes to the app immediately, as do the attack and hold handlers
        /// below.
        /// </summary>
        private void thresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            app.NoiseGateThreshold = thresholdSlider.Value;
        }

        private void attackSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            app.NoiseGateAttack = System.Convert.ToInt32(attackSlider.Value);
        }

        private void holdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            app.NoiseGateHold = System.Convert.ToInt32(holdSlider.Value);
        }

        private void baselineTestCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The baseline test locks the threshold at 0. Assigning the slider raises
            // thresholdSlider_ValueChanged when the value differs, so app.NoiseGateThreshold
            // becomes 0 as well.
            if (baselineTestCheckBox.IsChecked == true)
            {
                app.EnableNoiseGateBaselineTest = true;
                thresholdSlider.IsEnabled = false;
                textBlockNoiseGateThreshold.IsEnabled = false;
                thresholdSlider.Value = 0;
            }
            else
            {
                app.EnableNoiseGateBaselineTest = false;
                thresholdSlider.IsEnabled = true;
                textBlockNoiseGateThreshold.IsEnabled = true;
                // Unchecking re-enables the slider and loads it from app.NoiseGateThreshold.
                thresholdSlider.Value = app.NoiseGateThreshold;
            }
        }
    }
}
