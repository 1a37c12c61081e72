/*
 * Wraps a FeelAppCustomerRemoveRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerRemoveRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerRemoveRequestPayload Data { get; set; }
    }
}
