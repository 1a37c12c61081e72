/*
 * Message whose data member has Order 4 and holds success and err_text.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class GenericResponse : Message
    {
        [JsonProperty(PropertyName = "data", Order = 4)]
        public GenericResponsePayload Data { get; set; }
    }
}
