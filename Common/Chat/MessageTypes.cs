namespace Common.Chat
{
    /// <summary>
    /// Chat-server commands the application sends for a chat line.
    /// </summary>
    public static class MessageType
    {
        public const int PERFORMER_CHAT_MESSAGE = 8002;
        public const int PERFORMER_WHISPER_MESSAGE = 8003;
    }

    /// <summary>
    /// Penalty commands passed to App.BootUser: eject, ban and silence.
    /// </summary>
    public static class MessageTypes
    {
        public static class AdminBoot
        {
            public const int WARN = 3032;
            public const int RESTRICT = 3033;
        }

        public static class AdminSilence
        {
            public const int WARN = 3034;
        }
    }
}
