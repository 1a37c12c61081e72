namespace Common.Chat
{
    /// <summary>
    /// Emoji and emoticon tables for the chat. emojis columns: 0 the emoji as sent, 1 its code
    /// point, 2 the markup shown in the chat page, 3 the name typed by the performer, 4 the image
    /// file of the emoji page. webemoticons columns: 0 the emoticon, 1 its markup. The chat line is
    /// HTML-encoded before emoticons are replaced, so no emoticon may start with the ';' that ends
    /// each entity the encoding writes.
    /// </summary>
    public static class ChatConst
    {
        public static readonly string[,] emojis =
        {
            { "\U0001F600", "1f600", "<img class=\"emoji\" src=\"emojis/1f600.png\"/>", ":grinning:", "1f600.png" },
            { "\U0001F609", "1f609", "<img class=\"emoji\" src=\"emojis/1f609.png\"/>", ":wink:", "1f609.png" },
            { "\U0001F618", "1f618", "<img class=\"emoji\" src=\"emojis/1f618.png\"/>", ":kiss:", "1f618.png" },
            { "\u2764", "2764", "<img class=\"emoji\" src=\"emojis/2764.png\"/>", ":heart:", "2764.png" },
            { "\U0001F44D", "1f44d", "<img class=\"emoji\" src=\"emojis/1f44d.png\"/>", ":thumbsup:", "1f44d.png" }
        };

        public static readonly string[,] webemoticons =
        {
            { ":)", "<img class=\"emoticon\" src=\"emoticons/smile.gif\"/>" },
            { ":(", "<img class=\"emoticon\" src=\"emoticons/sad.gif\"/>" }
        };
    }
}
