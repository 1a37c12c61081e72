/*
 * Request message whose data reuses GenericResponsePayload, so it carries success and err_text.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class MonitorRestartBroadcastRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public GenericResponsePayload Data { get; set; }
    }
}
