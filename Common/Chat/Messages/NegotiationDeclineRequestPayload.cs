/*
 * Names the offer being declined by its offer_id string.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationDeclineRequestPayload
    {
        [JsonProperty(PropertyName = "offer_id")]
        public string OfferId { get; set; }
    }
}
