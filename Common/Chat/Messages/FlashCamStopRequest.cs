/*
 * Message carrying a FlashCamStopRequestPayload under the data key.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FlashCamStopRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FlashCamStopRequestPayload Data { get; set; }
    }
}
