/*
 * Message carrying a FlashCamStartRequestPayload under the data key.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FlashCamStartRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FlashCamStartRequestPayload Data { get; set; }
    }
}
