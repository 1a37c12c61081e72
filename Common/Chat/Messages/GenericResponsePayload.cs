/*
 * Result fields shared by response payloads: success is a string, not a bool, and sits beside
 * err_text.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class GenericResponsePayload : GenericPayload
    {
        [JsonProperty(PropertyName = "success")]
        public string Success { get; set; }
        [JsonProperty(PropertyName = "err_text")]
        public string ErrorText { get; set; }
    }
}
