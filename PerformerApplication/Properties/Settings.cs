/*
 * Keeps every preference as a user-scoped setting of ApplicationSettingsBase, read and written
 * through its string indexer under the property's own name. Each default is given as a string and
 * converted to the property's type when the setting is first needed. Values set here stay in
 * memory and reach the user's config file only when Save is called on Default. All callers share
 * the one Default instance, so a change made by one window is what the next reader sees, and one
 * Save writes them all together.
 */
using System.Configuration;

namespace Performer_Application_v5.x.Properties
{
    /// <summary>
    /// The user's saved preferences. App.SaveSettings and LoadSettings copy the capture, sound,
    /// blocking and noise-gate values, MainWindow its bounds and column weights, and the login
    /// forms the last login type. The defaults match the App field initialisers. UseFFMPEGSaved
    /// starts true, so a first LoadSettings finds one encoder chosen and does not save before the
    /// main window exists. NaN for Top and Left lets Windows place the first window.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a wrapper that lets the indexer be used from several threads
        /// without interleaving. The instance is built once, on first use of the class.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every part of the app reads and saves preferences through this one instance. A
        /// separately created Settings would keep its own values, and whichever is saved last
        /// decides what the file holds.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key comes from nameof, so it always matches the property name. Renaming a
        /// property therefore stores it under a new name, and a value saved under the old name is
        /// no longer read, so the default comes back.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string VideoSavedDevice { get { return (string)this[nameof(VideoSavedDevice)]; } set { this[nameof(VideoSavedDevice)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AudioSavedDevice { get { return (string)this[nameof(AudioSavedDevice)]; } set { this[nameof(AudioSavedDevice)] = value; } }

        /// <summary>
        /// The getter unboxes the indexer's object with a cast that has to match the declared type
        /// exactly. Changing a property's type without changing its cast throws
        /// InvalidCastException on read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int ChannelsSaved { get { return (int)this[nameof(ChannelsSaved)]; } set { this[nameof(ChannelsSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("widescreen")]
        public string AspectRatioSaved { get { return (string)this[nameof(AspectRatioSaved)]; } set { this[nameof(AspectRatioSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("48000")]
        public int AudioBitrateSaved { get { return (int)this[nameof(AudioBitrateSaved)]; } set { this[nameof(AudioBitrateSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("800")]
        public int VideoBitrateSaved { get { return (int)this[nameof(VideoBitrateSaved)]; } set { this[nameof(VideoBitrateSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("20")]
        public int FrameRateSaved { get { return (int)this[nameof(FrameRateSaved)]; } set { this[nameof(FrameRateSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int AudioSaved { get { return (int)this[nameof(AudioSaved)]; } set { this[nameof(AudioSaved)] = value; } }

        /// <summary>
        /// Bool defaults are the strings True and False, converted when the setting is first read;
        /// other text would not convert to bool.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MuteSaved { get { return (bool)this[nameof(MuteSaved)]; } set { this[nameof(MuteSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoUnmuteSaved { get { return (bool)this[nameof(AutoUnmuteSaved)]; } set { this[nameof(AutoUnmuteSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoConfigSaved { get { return (bool)this[nameof(AutoConfigSaved)]; } set { this[nameof(AutoConfigSaved)] = value; } }

        /// <summary>
        /// This one is stored as long, so the default "-1" is parsed to a long and the getter's
        /// cast is to long, not int.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public long CaptureIntervalSaved { get { return (long)this[nameof(CaptureIntervalSaved)]; } set { this[nameof(CaptureIntervalSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("44100")]
        public int SampleRateSaved { get { return (int)this[nameof(SampleRateSaved)]; } set { this[nameof(SampleRateSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("medium")]
        public string EncodingQualitySaved { get { return (string)this[nameof(EncodingQualitySaved)]; } set { this[nameof(EncodingQualitySaved)] = value; } }

        /// <summary>
        /// UseFMLESaved, UseFFMPEGSaved and UseExternalSaved are three separate flags. Nothing in
        /// this class keeps only one of them true; that is left to the code that sets them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseFMLESaved { get { return (bool)this[nameof(UseFMLESaved)]; } set { this[nameof(UseFMLESaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UseFFMPEGSaved { get { return (bool)this[nameof(UseFFMPEGSaved)]; } set { this[nameof(UseFFMPEGSaved)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseExternalSaved { get { return (bool)this[nameof(UseExternalSaved)]; } set { this[nameof(UseExternalSaved)] = value; } }

        /// <summary>
        /// Read as weights, the defaults 1, 2 and 1 add up to 4. The second column then gets 2/4 of
        /// the width and each outer one 1/4; with a 1200 wide window, before borders and splitters,
        /// that is 600, 300 and 300.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public double FirstColumnWidth { get { return (double)this[nameof(FirstColumnWidth)]; } set { this[nameof(FirstColumnWidth)] = value; } }

        [UserScopedSetting, DefaultSettingValue("2")]
        public double SecondColumnWidth { get { return (double)this[nameof(SecondColumnWidth)]; } set { this[nameof(SecondColumnWidth)] = value; } }

        [UserScopedSetting, DefaultSettingValue("1")]
        public double ThirdColumnWidth { get { return (double)this[nameof(ThirdColumnWidth)]; } set { this[nameof(ThirdColumnWidth)] = value; } }

        /// <summary>
        /// Of the sound switches, only PlayOldTipSound defaults to off; the five blocking switches
        /// below all default to off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowSound { get { return (bool)this[nameof(ShowSound)]; } set { this[nameof(ShowSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool GroupSound { get { return (bool)this[nameof(GroupSound)]; } set { this[nameof(GroupSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool TipSound { get { return (bool)this[nameof(TipSound)]; } set { this[nameof(TipSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PlayOldTipSound { get { return (bool)this[nameof(PlayOldTipSound)]; } set { this[nameof(PlayOldTipSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool PledgeSound { get { return (bool)this[nameof(PledgeSound)]; } set { this[nameof(PledgeSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool BoostSound { get { return (bool)this[nameof(BoostSound)]; } set { this[nameof(BoostSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool PlayFreeVoteSound { get { return (bool)this[nameof(PlayFreeVoteSound)]; } set { this[nameof(PlayFreeVoteSound)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockingBasicChat { get { return (bool)this[nameof(BlockingBasicChat)]; } set { this[nameof(BlockingBasicChat)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockingGuestChat { get { return (bool)this[nameof(BlockingGuestChat)]; } set { this[nameof(BlockingGuestChat)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockingFCWhispers { get { return (bool)this[nameof(BlockingFCWhispers)]; } set { this[nameof(BlockingFCWhispers)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockingPaidWhispers { get { return (bool)this[nameof(BlockingPaidWhispers)]; } set { this[nameof(BlockingPaidWhispers)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BlockingVIPWhispers { get { return (bool)this[nameof(BlockingVIPWhispers)]; } set { this[nameof(BlockingVIPWhispers)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoSendQMs { get { return (bool)this[nameof(AutoSendQMs)]; } set { this[nameof(AutoSendQMs)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool QMToolBarVisible { get { return (bool)this[nameof(QMToolBarVisible)]; } set { this[nameof(QMToolBarVisible)] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowPartyDialog { get { return (bool)this[nameof(ShowPartyDialog)]; } set { this[nameof(ShowPartyDialog)] = value; } }

        /// <summary>
        /// Attack and hold are int, and the threshold is a double even though its default has no
        /// fraction, so its getter's double cast must stay.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnableNoiseGate { get { return (bool)this[nameof(EnableNoiseGate)]; } set { this[nameof(EnableNoiseGate)] = value; } }

        [UserScopedSetting, DefaultSettingValue("20")]
        public int AttackNoiseGate { get { return (int)this[nameof(AttackNoiseGate)]; } set { this[nameof(AttackNoiseGate)] = value; } }

        [UserScopedSetting, DefaultSettingValue("500")]
        public int HoldNoiseGate { get { return (int)this[nameof(HoldNoiseGate)]; } set { this[nameof(HoldNoiseGate)] = value; } }

        [UserScopedSetting, DefaultSettingValue("6803")]
        public double ThresholdNoiseGate { get { return (double)this[nameof(ThresholdNoiseGate)]; } set { this[nameof(ThresholdNoiseGate)] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BaselineTestNoiseGate { get { return (bool)this[nameof(BaselineTestNoiseGate)]; } set { this[nameof(BaselineTestNoiseGate)] = value; } }

        /// <summary>
        /// A first run reads 0 here until a login type has been stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int LoginTypeId { get { return (int)this[nameof(LoginTypeId)]; } set { this[nameof(LoginTypeId)] = value; } }

        /// <summary>
        /// NaN never equals itself, so a check for an unset position has to use double.IsNaN; Top
        /// == double.NaN is always false.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("NaN")]
        public double Top { get { return (double)this[nameof(Top)]; } set { this[nameof(Top)] = value; } }

        [UserScopedSetting, DefaultSettingValue("NaN")]
        public double Left { get { return (double)this[nameof(Left)]; } set { this[nameof(Left)] = value; } }

        /// <summary>
        /// A first run gets a 1200 by 720 window; the stored values replace these once saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("720")]
        public double Height { get { return (double)this[nameof(Height)]; } set { this[nameof(Height)] = value; } }

        [UserScopedSetting, DefaultSettingValue("1200")]
        public double Width { get { return (double)this[nameof(Width)]; } set { this[nameof(Width)] = value; } }

        /// <summary>
        /// Kept apart from the four bound values, which are plain doubles and carry no window
        /// state.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Maximized { get { return (bool)this[nameof(Maximized)]; } set { this[nameof(Maximized)] = value; } }
    }
}
