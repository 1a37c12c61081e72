/*
 * Wraps a FeelAppCustomerStatusRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerStatusRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerStatusRequestPayload Data { get; set; }
    }
}
