/*
 * Asks for a camera stream to start for an id and token, naming the video host and the frame
 * dimensions.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FlashCamStartRequestPayload
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "video_host")]
        public string VideoHost { get; set; }
        /// <summary>
        /// Width and height are strings here, unlike the int w and h in
        /// PerformerUpdateVideoRequestPayload.
        /// </summary>
        [JsonProperty(PropertyName = "video_width")]
        public string VideoWidth { get; set; }
        [JsonProperty(PropertyName = "video_height")]
        public string VideoHeight { get; set; }

    }
}
