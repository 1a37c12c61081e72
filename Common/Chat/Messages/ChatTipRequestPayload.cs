/*
 * Tip payload that sends its credit count as a string under num_credits, beside category.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class ChatTipRequestPayload
    {
        [JsonProperty(PropertyName = "num_credits")]
        public string NumberCredits { get; set; }
        [JsonProperty(PropertyName = "category")]
        public string Category { get; set; }

    }
}
