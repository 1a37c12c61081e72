/*
 * Pairs a penalty token with its text, under the penalty_token and penalty_text keys.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class PenaltyRequestPayload
    {
        [JsonProperty(PropertyName = "penalty_token")]
        public string PenaltyToken { get; set; }
        [JsonProperty(PropertyName = "penalty_text")]
        public string PenaltyText { get; set; }
    }
}
