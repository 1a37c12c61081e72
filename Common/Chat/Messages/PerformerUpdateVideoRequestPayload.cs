/*
 * Reports a performer's video connection: hostnames, frame size, a reason, the last audio and
 * video values and a live-event string.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class PerformerUpdateVideoRequestPayload
    {
        [JsonProperty(PropertyName = "video_disconnects")]
        public string VideoDisconnects { get; set; }
        [JsonProperty(PropertyName = "video_hostname")]
        public string VideoHostName { get; set; }
        /// <summary>
        /// The property is named IngestVideoHostName, but its JSON key is video_ingest.
        /// </summary>
        [JsonProperty(PropertyName = "video_ingest")]
        public string IngestVideoHostName { get; set; }
        /// <summary>
        /// w and h are ints, so a missing key deserializes as 0.
        /// </summary>
        [JsonProperty(PropertyName = "w")]
        public int Width { get; set; }
        [JsonProperty(PropertyName = "h")]
        public int Height { get; set; }
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; }
        /// <summary>
        /// LastAudio and LastVideo are longs and default to 0 when absent.
        /// </summary>
        [JsonProperty(PropertyName = "lastAudio")]
        public long LastAudio { get; set; }
        [JsonProperty(PropertyName = "lastVideo")]
        public long LastVideo { get; set; }
        [JsonProperty(PropertyName = "video_live_event")]
        public string VideoLiveEvent { get; set; }
    }
}
