/*
 * Offer sent to a customer in a negotiation, with its id, cpm, minimum duration, expiry and
 * nickname all held as strings.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerNegotiationOfferRequestPayload
    {
        [JsonProperty(PropertyName = "offer_id")]
        public string OfferId { get; set; }
        /// <summary>
        /// offer_cpm is kept as text, so callers must convert it before doing any arithmetic.
        /// </summary>
        [JsonProperty(PropertyName = "offer_cpm")]
        public string OfferCPM { get; set; }
        [JsonProperty(PropertyName = "offer_min_duration")]
        public string OfferMinDuration { get; set; }
        [JsonProperty(PropertyName = "offer_expires_in")]
        public string OfferExpiresIn { get; set; }
        [JsonProperty(PropertyName = "offer_nickname")]
        public string OfferNickname { get; set; }
    }
}
