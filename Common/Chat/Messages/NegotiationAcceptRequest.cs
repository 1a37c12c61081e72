/*
 * Wraps a NegotiationAcceptRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationAcceptRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public NegotiationAcceptRequestPayload Data { get; set; }
    }
}
