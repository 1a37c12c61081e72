/*
 * Identifies the camera stream to stop by id and token, both strings.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FlashCamStopRequestPayload
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
    }
}
