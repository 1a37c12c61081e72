/*
 * Maps a chat message's JSON object to seven string properties, and Json.NET reads and writes each
 * one under the key named in its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class ChatMessageRequestPayload
    {
        [JsonProperty(PropertyName = "message_text")]
        public string MessageText { get; set; }
        [JsonProperty(PropertyName = "nickname")]
        public string Nickname { get; set; }
        /// <summary>
        /// Every field is a string, including in_show, status and level, so callers must parse any
        /// flag or number themselves.
        /// </summary>
        [JsonProperty(PropertyName = "in_show")]
        public string InShow { get; set; }
        [JsonProperty(PropertyName = "font_class")]
        public string FontClass { get; set; }
        [JsonProperty(PropertyName = "message_recipient")]
        public string Recipient { get; set; }
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }
        [JsonProperty(PropertyName = "level")]
        public string Level { get; set; }
    }
}
