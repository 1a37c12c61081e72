/*
 * Wraps a NegotiationExpireRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationExpireRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public NegotiationExpireRequestPayload Data { get; set; }
    }
}
