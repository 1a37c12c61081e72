/*
 * Wraps a VideoSettingsSetRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class VideoSettingsSetRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public VideoSettingsSetRequestPayload Data { get; set; }
    }
}
