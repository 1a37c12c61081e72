/*
 * Builds and parses the length-framed JSON messages of a chat protocol. Each outgoing request
 * takes a number from a static counter shared by all callers. It is then wrapped in a typed
 * message object chosen by command number, serialized with Json.NET, and given a WebSocket-style
 * two- or four-byte header by CreateMessageBytes. CreateResponse does the same for replies, but
 * echoes the caller's command and sequence strings instead of drawing a new number. Incoming data
 * goes the other way: ParseHeader decodes the two header bytes into a Frame, ParsePayloadBytes
 * reads an extended length into that same Frame, and the JSON text is read once with
 * ParseMessageInfo to learn the command and again with ParseMessage<T> into the matching type.
 * Serialization and parse errors are swallowed and turn into empty strings, null or default values
 * rather than exceptions.
 */
using System;
using System.Text;
using Common.Chat.Messages;
using Newtonsoft.Json;


namespace Common.Chat
{
    /// <summary>
    /// All members are static, so the sequence counter below is shared by every caller in the
    /// process, whatever connection or command the request is for.
    /// </summary>
    public class JsonChat
    {
        /// <summary>
        /// These values are written to the type field. Requests carry "0" and responses "1"; they
        /// are strings because Message.Type is a string.
        /// </summary>
        public const string MESSAGE_TYPE_REQUEST = "0";
        public const string MESSAGE_TYPE_RESPONSE = "1";

        /// <summary>
        /// Starts at 0 and is advanced only by GetNextSequenceId. Because it is static, it keeps
        /// counting across every request built in the process.
        /// </summary>
        private static int sequenceId = 0;


        /// <summary>
        /// Decodes the first two bytes of a frame. The bits are masked but not shifted, so rsv1 to
        /// rsv3 and mask hold 0 or their bit value (64, 32, 16, 128) rather than 0 or 1. Example:
        /// 0x81 0x05 gives fin true, opcode 1, mask 0 and payloadLen 5.
        /// </summary>
        public static JsonChat.Frame ParseHeader(byte[] headerBytes)
        {
            // Any other length, including an empty array, returns null rather than a partial
            // frame, so callers must check for null before using the result.
            if (headerBytes.Length != 2)
                return null;
            
            JsonChat.Frame frame   = new JsonChat.Frame();
            frame.fin              = (headerBytes[0] & 0x80) == 0x80;
            frame.rsv1             = (headerBytes[0] & 0x40);
            frame.rsv2             = (headerBytes[0] & 0x20);
            frame.rsv3             = (headerBytes[0] & 0x10);
            frame.opcode           = (headerBytes[0] & 0x0F);

            frame.mask             = (headerBytes[1] & 0x80);
            // The low seven bits give a value from 0 to 127. CreateMessageBytes writes 126 here
            // when a two-byte big-endian length follows the header.
            frame.payloadLen       = (headerBytes[1] & 0x7F);

            return frame;
        }

        // Using only integer length: 2 bytes up to 64K, or 8 bytes for longer payloads
        public static bool ParsePayloadBytes(byte[] byteData, ref JsonChat.Frame frame)
        {
            // Other lengths return false and leave the frame untouched, because extendedPayload is
            // reset only after this check passes.
            if (byteData.Length != 2 && byteData.Length != 8)
                return false;

            // the bytes are in big endian order
            frame.extendedPayload = 0;
            // Each byte shifts the running value left by 8 and then adds itself, most significant
            // byte first. Example: {0x01, 0x2C} gives 0x01, then 0x12C, which is 300.
            foreach (byte b in byteData)
                frame.extendedPayload = (frame.extendedPayload << 8) + b;

            return true;
        }


        /// <summary>
        /// Reads only the header fields declared on Message (command, sequence and type). A caller
        /// can then use the command to choose which type to pass to ParseMessage&lt;T&gt; for a
        /// second parse of the same text. Malformed JSON yields null instead of an exception.
        /// </summary>
        public static Common.Chat.Messages.Message ParseMessageInfo(string json)
        {
            Common.Chat.Messages.Message message = null;

            try
            {
                message = JsonConvert.DeserializeObject<Common.Chat.Messages.Message>(json);
            }
            catch
            {
            }

            return message;
        }


        /// <summary>
        /// Parses the text fully into a type the caller chooses. On any deserialization error the
        /// catch leaves default(T), which is null for the message classes, so callers must check
        /// the result for null.
        /// </summary>
        public static T ParseMessage<T>(string json)
        {
            T message = default(T);

            try
            {
                message = JsonConvert.DeserializeObject<T>(json);
            }
            catch
            {

            }

            return message;
        }


        /// <summary>
        /// The post-increment returns the current value and then advances it, so the first request
        /// gets 0, the next gets 1, and so on.
        /// </summary>
        private static int GetNextSequenceId()
        {
          
            return sequenceId++;
        }


        /// <summary>
        /// Maps a command number to its message type, casts data to that type's payload, and
        /// serializes and frames the result into req. It returns the sequence number it used so
        /// that a reply can be matched to this request. A data object of the wrong type makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public static int CreateRequest(int command, object data, out byte[] req)
        {
            // The number is taken before the switch, so a command that ends in
            // NotSupportedException or a failed cast still uses up a sequence value.
            int sequence = GetNextSequenceId();

            string json = "";

            switch (command)
            {
                // GenericRequest
                case 3000:
                case 3001:
                case 3004:
                case 3007:
                case 3015:
                case 3016:
                case 8006:
                case 9006:
                    // These commands ignore data entirely; the request always carries a newly
                    // created, empty GenericPayload.
                    json = CreateGenericRequest(command, sequence);
                    break;

                // LoginTypeRequest
                case 3040:
                    json = CreateLoginTypeRequest(command, sequence, (Common.Chat.Messages.LoginTypeRequestPayload)data);
                    break;

                // PenaltyRequest
                case 3031:
                case 3032:
                case 3033:
                case 3034:
                    // Four command numbers share PenaltyRequestPayload, and only the command
                    // string written into the JSON tells them apart.
                    json = CreatePenaltyRequest(command, sequence, (Common.Chat.Messages.PenaltyRequestPayload)data);
                    break;

                // NegotiationAcceptRequest
                case 3201:
                    json = CreateNegotiationAcceptRequest(command, sequence, (Common.Chat.Messages.NegotiationAcceptRequestPayload)data);
                    break;

                // NegotiationCounterOfferRequest
                case 3203:
                    json = CreateNegotiationCounterRequest(command, sequence, (Common.Chat.Messages.NegotiationCounterOfferRequestPayload)data);
                    break;

                // NegotiationDeclineRequest
                case 3202:
                    json = CreateNegotiationDeclineRequest(command, sequence, (Common.Chat.Messages.NegotiationDeclineRequestPayload)data);
                    break;

                // NegotiationStatusRequest
                case 3200:
                    json = CreateNegotiationStatusRequest(command, sequence, (Common.Chat.Messages.NegotiationStatusRequestPayload)data);
                    break;

                // TopicTextRequest
                case 3050:
                    json = CreateTopicTextRequest(command, sequence, (Common.Chat.Messages.TopicTextTypeRequestPayload)data);
                    break;

                // PerformerUpdateVideoRequest
                case 3010:
                    json = CreatePerformerUpdateVideoRequest(command, sequence, (Common.Chat.Messages.PerformerUpdateVideoRequestPayload)data);
                    break;

                // AlertMonitorRequest
                case 3005:
                    json = CreateAlertMonitorRequest(command, sequence, (Common.Chat.Messages.AlertMonitorRequestPayload)data);
                    break;

                // AcceptGroupChatRequest
                case 3046:
                    // Command 3046 also builds a GenericRequest, but with the caller's
                    // GenericPayload instead of an empty one.
                    json = CreateAcceptGroupChatRequest(command, sequence, (Common.Chat.Messages.GenericPayload)data);
                    break;

                // VideoSettingsSetRequest
                case 3061:
                    json = CreateVideoSettingsSetRequest(command, sequence, (Common.Chat.Messages.VideoSettingsSetRequestPayload)data);
                    break;

                // MonitorUpdateTopicRequest
                case 4055:
                    json = CreateMonitorUpdateTopicRequest(command, sequence, (Common.Chat.Messages.MonitorUpdateTopicRequestPayload)data);
                    break;

                // ChatMessageRequest
                case 8002:
                case 8003:
                    // Commands 8002 and 8003 share one payload type; only the command number in
                    // the JSON differs.
                    json = CreateChatMessageRequest(command, sequence, (Common.Chat.Messages.ChatMessageRequestPayload)data);
                    break;

                // ChatTipRequest
                case 8008:
                    json = CreateChatTipRequest(command, sequence, (Common.Chat.Messages.ChatTipRequestPayload)data);
                    break;

                // FlashCamStartRequest
                case 8021:
                    json = CreateFlashCamStartRequest(command, sequence, (Common.Chat.Messages.FlashCamStartRequestPayload)data);
                    break;

                // FlashCamStopRequest
                case 8022:
                    json = CreateFlashCamStopRequest(command, sequence, (Common.Chat.Messages.FlashCamStopRequestPayload)data);
                    break;

                // FeelApp
                case 9004:
                    json = CreateFeelAppCustomerAddRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerAddRequestPayload)data);
                    break;

                // Commands 9004 to 9010 each have their own request type here, except 9006, which
                // is handled above as a generic request.
                case 9005:
                    json = CreateFeelAppCustomerRemoveRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerRemoveRequestPayload)data);
                    break;

                case 9007:
                    json = CreateFeelAppCustomerReadRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerReadRequestPayload)data);
                    break;

                case 9008:
                    json = CreateFeelAppCustomerWriteRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerWriteRequestPayload)data);
                    break;

                case 9010:
                    json = CreateFeelAppCustomerEnableAllRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerEnableAllRequestPayload)data);
                    break;

                case 9009:
                    json = CreateFeelAppCustomerStatusRequest(command, sequence, (Common.Chat.Messages.FeelAppCustomerStatusRequestPayload)data);
                    break;

                // Chat Server Link
                case 8007:
                    json = CreateChatServerLinkRequest(command, sequence, (Common.Chat.Messages.ChatServerLinkRequestPayload)data);
                    break;

                default:

                    // Unlisted commands throw here before req is assigned, so the caller gets no
                    // bytes back.
                    throw new System.NotSupportedException();
            }

            // If serialization failed, json is empty and req is only a two-byte header announcing
            // a zero-length payload.
            req = CreateMessageBytes(json);

            return sequence;
        }


        /// <summary>
        /// Builds a reply that copies the incoming command and sequence strings unchanged and sets
        /// type to "1". The command must parse as an int or int.Parse throws. For 3060 and 3045,
        /// data must actually be the matching derived payload type, or the cast throws.
        /// </summary>
        public static byte [] CreateResponse(string command, string sequence, GenericResponsePayload data)
        {
            string json = "";

            switch (int.Parse(command))
            {
                case 1100:
                case 2002:
                case 3003:
                    json = CreateGenericResponse(command, sequence, data);
                    break;

                case 3060:
                    json = CreateVideoSettingsGetResponse(command, sequence, (Common.Chat.Messages.VideoSettingsGetResponsePayload)data);
                    break;
                
                case 3045:
                    json = CreateRoomStateResponse(command, sequence, (Common.Chat.Messages.RoomStateResponsePayload)data);
                    break;

                // Unknown commands are not an error here: json stays empty and the result is just
                // the header bytes 0x01 0x00 with no payload.
                default :
                    break;
            }

            return CreateMessageBytes(json);

        }


        #region "private"


        /// <summary>
        /// Adds a frame header in front of the UTF-8 JSON. The first byte is always 0x01, setting
        /// only the low opcode bit, and no mask bit or masking key is written. The length counts
        /// encoded bytes, not characters, so non-ASCII text reaches the 126-byte threshold with
        /// fewer characters.
        /// </summary>
        private static byte[] CreateMessageBytes(string json)
        {
            byte[] msgHeaderBytes;
            byte[] msgDataBytes = System.Text.Encoding.UTF8.GetBytes(json);

            // Lengths from 0 to 125 fit directly in the seven length bits of the second byte,
            // giving a two-byte header.
            if (msgDataBytes.Length < 126)
            {
                msgHeaderBytes = new byte[2];
                msgHeaderBytes[0] |= 0x01;
                msgHeaderBytes[1] |= (byte)msgDataBytes.Length;
            }
            else
            {
                msgHeaderBytes = new byte[4];
                msgHeaderBytes[0] |= 0x01;
                // A value of 126 in the length bits signals that the next two bytes hold the real
                // length, which is the layout ParseHeader and ParsePayloadBytes read back.
                msgHeaderBytes[1] |= 126;

                // Writing the length in big-endian order
                byte[] msgLengthBytes = BitConverter.GetBytes(msgDataBytes.Length);
                // GetBytes returns the bytes in machine order. Reversing them on little-endian
                // hosts puts the most significant byte first, so the last two entries are the low
                // 16 bits in big-endian order. Example: 300 bytes gives 2C 01 00 00, which
                // reverses to 00 00 01 2C, so header bytes 2 and 3 become 0x01 0x2C.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(msgLengthBytes);   // Only get 2-bytes

                msgHeaderBytes[2] = msgLengthBytes[msgLengthBytes.Length - 2];
                msgHeaderBytes[3] = msgLengthBytes[msgLengthBytes.Length - 1];
            }

            // The header and then the payload are copied into one buffer sized for both, so the
            // header length of 2 or 4 decides where the JSON starts.
            byte[] sendBytes = new byte[msgDataBytes.Length + msgHeaderBytes.Length];
            for (int i = 0; i < msgHeaderBytes.Length; i++)
                sendBytes[i] = msgHeaderBytes[i];

            for (int i = 0; i < msgDataBytes.Length; i++)
                sendBytes[i + msgHeaderBytes.Length] = msgDataBytes[i];

            return sendBytes;
        }


        /// <summary>
        /// Used for commands that send no data: Data is set to a new GenericPayload rather than
        /// left null. The integer command and sequence are written as strings because the Message
        /// header fields are strings.
        /// </summary>
        private static string CreateGenericRequest(int command, int sequence)
        {
            GenericRequest obj = new GenericRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = new GenericPayload()
            };

            string json = "";

            try
            {
                // Any serialization error is swallowed and an empty string is returned, which
                // CreateMessageBytes still frames.
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Every typed request builder below has the same shape: the caller's payload is placed
        /// under data as given, the type is "0", and an empty string is returned on failure.
        /// </summary>
        private static string CreateChatMessageRequest(int command, int sequence, ChatMessageRequestPayload data)
        {
            ChatMessageRequest obj = new ChatMessageRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Reached only for command 8008; the tip payload is serialized exactly as the caller
        /// filled it in.
        /// </summary>
        private static string CreateChatTipRequest(int command, int sequence, ChatTipRequestPayload data)
        {
            ChatTipRequest obj = new ChatTipRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Wraps a LoginTypeRequestPayload for command 3040, the only command routed here.
        /// </summary>
        private static string CreateLoginTypeRequest(int command, int sequence, LoginTypeRequestPayload data)
        {
            LoginTypeRequest obj = new LoginTypeRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Wraps a TopicTextTypeRequestPayload; CreateRequest sends only command 3050 through this
        /// builder.
        /// </summary>
        private static string CreateTopicTextRequest(int command, int sequence, TopicTextTypeRequestPayload data)
        {
            TopicTextTypeRequest obj = new TopicTextTypeRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Used for command 3005 alone; the alert payload goes under data unchanged.
        /// </summary>
        private static string CreateAlertMonitorRequest(int command, int sequence, AlertMonitorRequestPayload data)
        {
            AlertMonitorRequest obj = new AlertMonitorRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Serves four command numbers, 3031 to 3034, with one payload type, so the command value
        /// alone distinguishes them.
        /// </summary>
        private static string CreatePenaltyRequest(int command, int sequence, PenaltyRequestPayload data)
        {
            PenaltyRequest obj = new PenaltyRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Reached for command 3200.
        /// </summary>
        private static string CreateNegotiationStatusRequest(int command, int sequence, NegotiationStatusRequestPayload data)
        {
            NegotiationStatusRequest obj = new NegotiationStatusRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Reached for command 3202.
        /// </summary>
        private static string CreateNegotiationDeclineRequest(int command, int sequence, NegotiationDeclineRequestPayload data)
        {
            NegotiationDeclineRequest obj = new NegotiationDeclineRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Reached for command 3201.
        /// </summary>
        private static string CreateNegotiationAcceptRequest(int command, int sequence, NegotiationAcceptRequestPayload data)
        {
            NegotiationAcceptRequest obj = new NegotiationAcceptRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// CreateRequest routes 3203 here. The four negotiation builders differ only in their
        /// message and payload types.
        /// </summary>
        private static string CreateNegotiationCounterRequest(int command, int sequence, NegotiationCounterOfferRequestPayload data)
        {
            NegotiationCounterOfferRequest obj = new NegotiationCounterOfferRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Uses GenericRequest like CreateGenericRequest, but keeps the caller's payload instead of
        /// creating an empty one.
        /// </summary>
        private static string CreateAcceptGroupChatRequest(int command, int sequence, GenericPayload data)
        {
            GenericRequest obj = new GenericRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for command 8021.
        /// </summary>
        private static string CreateFlashCamStartRequest(int command, int sequence, FlashCamStartRequestPayload data)
        {
            FlashCamStartRequest obj = new FlashCamStartRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for command 8022.
        /// </summary>
        private static string CreateFlashCamStopRequest(int command, int sequence, FlashCamStopRequestPayload data)
        {
            FlashCamStopRequest obj = new FlashCamStopRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for command 3010.
        /// </summary>
        private static string CreatePerformerUpdateVideoRequest(int command, int sequence, PerformerUpdateVideoRequestPayload data)
        {
            PerformerUpdateVideoRequest obj = new PerformerUpdateVideoRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Used for command 3061; the settings payload is serialized as given.
        /// </summary>
        private static string CreateVideoSettingsSetRequest(int command, int sequence, VideoSettingsSetRequestPayload data)
        {
            VideoSettingsSetRequest obj = new VideoSettingsSetRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for command 4055.
        /// </summary>
        private static string CreateMonitorUpdateTopicRequest(int command, int sequence, MonitorUpdateTopicRequestPayload data)
        {
            MonitorUpdateTopicRequest obj = new MonitorUpdateTopicRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        // FeelApp
        private static string CreateFeelAppCustomerAddRequest(int command, int sequence, FeelAppCustomerAddRequestPayload data)
        {
            // Built for command 9004. Like the other builders, it ends up returning an empty
            // string if serialization fails.
            FeelAppCustomerAddRequest obj = new FeelAppCustomerAddRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        private static string CreateFeelAppCustomerRemoveRequest(int command, int sequence, FeelAppCustomerRemoveRequestPayload data)
        {
            // Built for command 9005.
            FeelAppCustomerRemoveRequest obj = new FeelAppCustomerRemoveRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        private static string CreateFeelAppCustomerReadRequest(int command, int sequence, FeelAppCustomerReadRequestPayload data)
        {
            // Built for command 9007.
            FeelAppCustomerReadRequest obj = new FeelAppCustomerReadRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        private static string CreateFeelAppCustomerWriteRequest(int command, int sequence, FeelAppCustomerWriteRequestPayload data)
        {
            // Built for command 9008.
            FeelAppCustomerWriteRequest obj = new FeelAppCustomerWriteRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        private static string CreateFeelAppCustomerEnableAllRequest(int command, int sequence, FeelAppCustomerEnableAllRequestPayload data)
        {
            // Built for command 9010.
            FeelAppCustomerEnableAllRequest obj = new FeelAppCustomerEnableAllRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        private static string CreateFeelAppCustomerStatusRequest(int command, int sequence, FeelAppCustomerStatusRequestPayload data)
        {
            // Built for command 9009.
            FeelAppCustomerStatusRequest obj = new FeelAppCustomerStatusRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        // Chat Server Link
        private static string CreateChatServerLinkRequest(int command, int sequence, ChatServerLinkRequestPayload data)
        {
            // Built for command 8007.
            ChatServerLinkRequest obj = new ChatServerLinkRequest()
            {
                Command = command.ToString(),
                Sequence = sequence.ToString(),
                Type = MESSAGE_TYPE_REQUEST,
                Data = data
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        /// <summary>
        /// Shared by responses 1100, 2002 and 3003. Command and sequence are copied as received, so
        /// the reply carries exactly the text of the request rather than a renumbered value.
        /// </summary>
        private static string CreateGenericResponse(string command, string sequence, GenericResponsePayload payload)
        {
            GenericResponse obj = new GenericResponse()
            {
                Command = command,
                Sequence = sequence,
                Type = MESSAGE_TYPE_RESPONSE,
                Data = payload
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for response 3045; the room-state payload goes under data with type "1".
        /// </summary>
        private static string CreateRoomStateResponse(string command, string sequence, RoomStateResponsePayload payload)
        {
            RoomStateResponse obj = new RoomStateResponse()
            {
                Command = command,
                Sequence = sequence,
                Type = MESSAGE_TYPE_RESPONSE,
                Data = payload
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// Used for response 3060; the video settings payload goes under data with type "1".
        /// </summary>
        private static string CreateVideoSettingsGetResponse(string command, string sequence, VideoSettingsGetResponsePayload payload)
        {
            VideoSettingsGetResponse obj = new VideoSettingsGetResponse()
            {
                Command = command,
                Sequence = sequence,
                Type = MESSAGE_TYPE_RESPONSE,
                Data = payload
            };

            string json = "";

            try
            {
                json = JsonConvert.SerializeObject(obj);
            }
            catch
            {
            }

            return json;
        }


        #endregion


        /// <summary>
        /// Holds a decoded frame header, filled in first by ParseHeader and then, for extended
        /// lengths, by ParsePayloadBytes.
        /// </summary>
        public class Frame
        {
            public bool fin;               
            /// <summary>
            /// rsv1 to rsv3 hold the raw masked bit (0 or 64, 32, 16), not 0 or 1.
            /// </summary>
            public int rsv1;
            public int rsv2;
            public int rsv3;
            public int opcode;

            /// <summary>
            /// Holds 0 or 128, as masked from the second header byte.
            /// </summary>
            public int mask;
            /// <summary>
            /// The seven-bit length from the header, from 0 to 127.
            /// </summary>
            public int payloadLen;

            /// <summary>
            /// Set by ParsePayloadBytes from the two or eight extended-length bytes; it stays 0
            /// until then.
            /// </summary>
            public int extendedPayload;
            public int maskingKey;
        }
   
    }
}
