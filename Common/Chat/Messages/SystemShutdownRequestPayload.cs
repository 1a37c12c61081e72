/*
 * Carries the shutdown reason as a single string under shutdown_reason.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class SystemShutdownRequestPayload
    {
        [JsonProperty(PropertyName = "shutdown_reason")]
        public string ShutdownReason { get; set; }
    }
}
