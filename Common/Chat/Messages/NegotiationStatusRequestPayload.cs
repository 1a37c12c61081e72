/*
 * Carries negotiation status as two strings, under offer_allow and offer_verbose.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class NegotiationStatusRequestPayload
    {
        [JsonProperty(PropertyName = "offer_allow")]
        public string OfferAllow { get; set; }
        [JsonProperty(PropertyName = "offer_verbose")]
        public string OfferVerbose { get; set; }
    }
}
