/*
 * Identifies the customer to remove by nickname and token, both plain strings.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerRemoveRequestPayload
    {
        [JsonProperty(PropertyName = "nickname")]
        public string NickName { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
    }
}
