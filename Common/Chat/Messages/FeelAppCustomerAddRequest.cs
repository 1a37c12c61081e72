/*
 * Wraps a FeelAppCustomerAddRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerAddRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerAddRequestPayload Data { get; set; }
    }
}
