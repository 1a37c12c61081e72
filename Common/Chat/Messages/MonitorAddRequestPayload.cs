/*
 * Carries a monitor's nickname, id, token, font_color and ip, the same keys
 * CustomerAddRequestPayload uses, without its type, VIP or account fields.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class MonitorAddRequestPayload
    {
        [JsonProperty(PropertyName = "nickname")]
        public string NickName { get; set; }
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "font_color")]
        public string FontColor { get; set; }
        [JsonProperty(PropertyName = "ip")]
        public string Ip { get; set; }
    }
}
