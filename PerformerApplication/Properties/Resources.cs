// The sounds are silent placeholders: short silent WAV files in Resources\, embedded at build time.
using System.IO;

namespace Performer_Application_v5.x.Properties
{
    /// <summary>
    /// The sounds the app plays through SoundPlayer. Each read opens a new stream over the
    /// embedded WAV file of the same name.
    /// </summary>
    internal static class Resources
    {
        private static Stream Sound(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("Performer_Application_v5.x.Resources." + name + ".wav");
        }

        internal static Stream tipSound1 { get { return Sound(nameof(tipSound1)); } }
        internal static Stream tipSound2 { get { return Sound(nameof(tipSound2)); } }
        internal static Stream tip_1_25_1sec_01 { get { return Sound(nameof(tip_1_25_1sec_01)); } }
        internal static Stream tip_26_50_2_5sec_01 { get { return Sound(nameof(tip_26_50_2_5sec_01)); } }
        internal static Stream tip_51_100_5sec_01 { get { return Sound(nameof(tip_51_100_5sec_01)); } }
        internal static Stream tip_101_250_7_5sec_01 { get { return Sound(nameof(tip_101_250_7_5sec_01)); } }
        internal static Stream tip_251_500_10sec_01 { get { return Sound(nameof(tip_251_500_10sec_01)); } }
        internal static Stream tip_501_999_15sec_01 { get { return Sound(nameof(tip_501_999_15sec_01)); } }
        internal static Stream tip_1000plus_20sec_01 { get { return Sound(nameof(tip_1000plus_20sec_01)); } }
        internal static Stream showStartSound { get { return Sound(nameof(showStartSound)); } }
        internal static Stream showEndSound { get { return Sound(nameof(showEndSound)); } }
        internal static Stream boostSound { get { return Sound(nameof(boostSound)); } }
        internal static Stream pledgeSound1 { get { return Sound(nameof(pledgeSound1)); } }
        internal static Stream pledgeSound2 { get { return Sound(nameof(pledgeSound2)); } }
    }
}
