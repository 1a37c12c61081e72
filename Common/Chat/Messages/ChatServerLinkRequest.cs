/*
 * Wraps a ChatServerLinkRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class ChatServerLinkRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public ChatServerLinkRequestPayload Data { get; set; }
    }
}
