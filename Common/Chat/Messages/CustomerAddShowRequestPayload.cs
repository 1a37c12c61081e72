/*
 * Payload for adding a customer to a show: identity and display fields plus show_category, with
 * the same referred and converted bools as the other customer-add payloads.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerAddShowRequestPayload
    {

        [JsonProperty(PropertyName = "nickname")]
        public string NickName { get; set; }
        /// <summary>
        /// Carries both a nickname key and a username key, each its own string.
        /// </summary>
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }
        [JsonProperty(PropertyName = "type")]
        public string CustomerType { get; set; }
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "font_color")]
        public string FontColor { get; set; }
        [JsonProperty(PropertyName = "has_bio")]
        public string HasBio { get; set; }
        /// <summary>
        /// show_category is a string, and this class does not limit the values it may hold.
        /// </summary>
        [JsonProperty(PropertyName = "show_category")]
        public string ShowCategory { get; set; }
        [JsonProperty(PropertyName = "bits")]
        public string Bits { get; set; }
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }
        [JsonProperty(PropertyName = "level")]
        public string Level { get; set; }
        [JsonProperty(PropertyName = "referred")]
        public bool Referred { get; set; }
        /// <summary>
        /// Converted defaults to false when its key is missing.
        /// </summary>
        [JsonProperty(PropertyName = "converted")]
        public bool Converted { get; set; }
        [JsonProperty(PropertyName = "devices")]
        public string Devices { get; set; }
    }
}
