/*
 * Pairs a customer token with the remaining time, sent as a string under timeleft.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerShowTimeLeftRequestPayload
    {
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "timeleft")]
        public string TimeLeft { get; set; }

    }
}
