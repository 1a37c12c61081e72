/*
 * Message with an Order 4 data member holding a RoomStateResponsePayload.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class RoomStateResponse : Message
    {
        [JsonProperty(PropertyName = "data", Order = 4)]
        public RoomStateResponsePayload Data { get; set; }
    }
}
