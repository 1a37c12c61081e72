/*
 * Adds token and nickname to the success and err_text fields inherited from
 * GenericResponsePayload.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerAddShowResponsePayload : GenericResponsePayload
    {
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "nickname")]
        public string NickName { get; set; }
    }
}
