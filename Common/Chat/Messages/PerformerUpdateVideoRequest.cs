/*
 * Wraps a PerformerUpdateVideoRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class PerformerUpdateVideoRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public PerformerUpdateVideoRequestPayload Data { get; set; }
    }
}
