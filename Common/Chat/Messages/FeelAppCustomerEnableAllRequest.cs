/*
 * Wraps a FeelAppCustomerEnableAllRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class FeelAppCustomerEnableAllRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public FeelAppCustomerEnableAllRequestPayload Data { get; set; }
    }
}
