/*
 * Room-state reply that adds devices, chat blocking settings, last ping, video host details and
 * two call-related strings to success and err_text.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class RoomStateResponsePayload : GenericResponsePayload
    {
        [JsonProperty(PropertyName = "devices")]
        public string Devices { get; set; }
        /// <summary>
        /// The five blocking_ keys are separate strings, one for each chat or whisper kind.
        /// </summary>
        [JsonProperty(PropertyName = "blocking_guest_chat")]
        public string BlockingGuestChat { get; set; }
        [JsonProperty(PropertyName = "blocking_basic_chat")]
        public string BlockingBasicChat { get; set; }
        [JsonProperty(PropertyName = "blocking_paid_whispers")]
        public string BlockingPaidWhispers { get; set; }
        [JsonProperty(PropertyName = "blocking_vip_whispers")]
        public string BlockingVipWhispers { get; set; }
        /// <summary>
        /// BlockingFanClubWhispers maps to the shorter key blocking_fc_whispers.
        /// </summary>
        [JsonProperty(PropertyName = "blocking_fc_whispers")]
        public string BlockingFanClubWhispers { get; set; }
        [JsonProperty(PropertyName = "last_ping")]
        public string LastPing { get; set; }
        [JsonProperty(PropertyName = "video_host")]
        public string VideoHost { get; set; }
        /// <summary>
        /// IngestVideoHost maps to video_ingest, the same key that
        /// PerformerUpdateVideoRequestPayload reads into IngestVideoHostName.
        /// </summary>
        [JsonProperty(PropertyName = "video_ingest")]
        public string IngestVideoHost { get; set; }
        [JsonProperty(PropertyName = "video_external")]
        public string VideoExternal { get; set; }
        [JsonProperty(PropertyName = "kiiroo_call_code")]
        public string KiirooCallCode { get; set; }
        [JsonProperty(PropertyName = "kiiroo_users")]
        public string KiirooUsers { get; set; }
    }
}
