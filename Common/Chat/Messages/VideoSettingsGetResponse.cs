/*
 * Message with an Order 4 data member holding a VideoSettingsGetResponsePayload.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class VideoSettingsGetResponse : Message
    {
        [JsonProperty(PropertyName = "data", Order = 4)]
        public VideoSettingsGetResponsePayload Data { get; set; }
    }
}
