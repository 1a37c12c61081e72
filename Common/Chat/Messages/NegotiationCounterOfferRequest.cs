/*
 * Wraps a NegotiationCounterOfferRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationCounterOfferRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public NegotiationCounterOfferRequestPayload Data { get; set; }
    }
}
