/*
 * Names the expiring offer by its offer_id string.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationExpireRequestPayload
    {
        [JsonProperty(PropertyName = "offer_id")]
        public string OfferId { get; set; }
    }
}
