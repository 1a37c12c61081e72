/*
 * Wraps a MonitorUpdateTopicRequestPayload under the data key of a Message.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class MonitorUpdateTopicRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public MonitorUpdateTopicRequestPayload Data { get; set; }
    }
}
