/*
 * Wraps a FeelAppCustomerReadRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerReadRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerReadRequestPayload Data { get; set; }
    }
}
