/*
 * Reply message whose data member has Order 4, so Json.NET writes it after members with a lower
 * Order or none.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class CustomerAddShowResponse : Message
    {
        [JsonProperty(PropertyName = "data", Order = 4)]
        public CustomerAddShowResponsePayload Data { get; set; }
    }
}
