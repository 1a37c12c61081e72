/*
 * Carries one alert string, serialized under the JSON key alert_text.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class AlertMonitorRequestPayload
    {
        [JsonProperty(PropertyName = "alert_text")]
        public string AlertText { get; set; }
    }
}
