/*
 * Defines the JSON shape shared by every chat message. Message holds string command, sequence and
 * type fields, and each request kind has a subclass that adds a typed data property. Json.NET uses
 * the JsonProperty names for the wire format, while the Int properties give integer views over the
 * same strings and are kept out of the JSON by JsonIgnore. JsonChat deserializes into the base
 * class to read the header, then into a subclass whose Data type decides how the data object is
 * read.
 */
using System;
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class Message
    {
        // 0. Command, 1. Sequence, 2. Type, 3. Data
        // Declaring the order of the fields in the Json request, Ex : { "command": "*", "sequence": "*", "type": "0", "data" : { ... } }
         
        [JsonProperty(PropertyName = "command", Order = 0)]
        public string Command
        {
            get;
            set;
        }


        [JsonIgnore]
        public int CommandInt
        {
            // Parses on every read, so a null or non-numeric Command makes int.Parse throw; use
            // this only once the field is known to hold digits.
            get { return int.Parse(this.Command); }
            // Setting the integer writes its decimal string back, so Command and CommandInt always
            // agree.
            set { this.Command = value.ToString(); }
        }


        [JsonProperty(PropertyName = "sequence", Order = 1)]
        public string Sequence
        {
            get;
            set;
        }


        [JsonIgnore]
        public int SequenceInt
        {
            // Has the same parsing rule as CommandInt: it throws if Sequence is null or not
            // numeric.
            get { return int.Parse(this.Sequence); }
            set { this.Sequence = value.ToString(); }
        }


        [JsonProperty(PropertyName = "type", Order = 2)]
        public string Type
        {
            get;
            set;
        }


        [JsonIgnore]
        public int TypeInt
        {
            // Reads "0" as 0 and "1" as 1, matching JsonChat's request and response type
            // constants; any other non-numeric text throws.
            get { return int.Parse(this.Type); }
            set { this.Type = value.ToString(); }
        }
    }


    /// <summary>
    /// Data is typed as GenericPayload, so deserializing into this class reads data with that type.
    /// JsonChat uses it both for empty requests and for command 3046.
    /// </summary>
    public class GenericRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public GenericPayload Data
        {
            get;
            set;
        }
    }


    /// <summary>
    /// Each subclass from here on differs only in the payload type of Data, and the class chosen at
    /// deserialization decides which fields of data are read.
    /// </summary>
    public class ChatMessageRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public ChatMessageRequestPayload Data
        {
            get;
            set;
        }
    }

    public class ChatTipRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public ChatTipRequestPayload Data
        {
            get;
            set;
        }
    }


    public class PenaltyRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public PenaltyRequestPayload Data
        {
            get;
            set;
        }
    }


    public class LoginTypeRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public LoginTypeRequestPayload Data
        {
            get;
            set;
        }
    }


    public class TopicTextTypeRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public TopicTextTypeRequestPayload Data
        {
            get;
            set;
        }
    }


    /// <summary>
    /// No builder in JsonChat creates RoomStateRequest or the request classes after it except
    /// NegotiationStatusRequest and NegotiationDeclineRequest; they can still be read with
    /// ParseMessage&lt;T&gt;.
    /// </summary>
    public class RoomStateRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public RoomStateRequestPayload Data
        {
            get;
            set;
        }
    }


    public class MonitorAddRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public MonitorAddRequestPayload Data
        {
            get;
            set;
        }
    }


    public class MonitorRemoveRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public MonitorRemoveRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerAddRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerAddRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerRemoveRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerRemoveRequestPayload Data
        {
            get;
            set;
        }
    }


    public class SystemShutdownRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public SystemShutdownRequestPayload Data
        {
            get;
            set;
        }
    }


    public class AlertMonitorRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public AlertMonitorRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerAddGroupChatRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerAddGroupChatRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerAddShowRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerAddShowRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerRemoveShowRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerRemoveShowRequestPayload Data
        {
            get;
            set;
        }
    }


    public class CustomerShowTimeLeftRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerShowTimeLeftRequestPayload Data
        {
            get;
            set;
        }
    }

    public class NegotiationStatusRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public NegotiationStatusRequestPayload Data
        {
            get;
            set;
        }
    }

    public class CustomerNegotiationOfferRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public CustomerNegotiationOfferRequestPayload Data
        {
            get;
            set;
        }
    }

    public class NegotiationDeclineRequest : Message
    {
        [JsonProperty(PropertyName = "data")]
        public NegotiationDeclineRequestPayload Data
        {
            get;
            set;
        }
    }

}
