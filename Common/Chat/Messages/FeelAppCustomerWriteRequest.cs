/*
 * Wraps a FeelAppCustomerWriteRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerWriteRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerWriteRequestPayload Data { get; set; }
    }
}
