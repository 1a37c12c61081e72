/*
 * Identifies a customer leaving a show by id, token and username; unlike
 * CustomerRemoveRequestPayload, it has no nickname.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerRemoveShowRequestPayload
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set;  }
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }
}
