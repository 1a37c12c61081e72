/*
 * Carries topic text as a single string under the topic_text key.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class TopicTextTypeRequestPayload
    {
        [JsonProperty(PropertyName = "topic_text")]
        public string TopicText { get; set; }
    }
}
