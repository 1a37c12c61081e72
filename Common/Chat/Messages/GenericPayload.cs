/*
 * Empty base type from which GenericResponsePayload and RoomStateRequestPayload derive.
 */
namespace Common.Chat.Messages
{
    public class GenericPayload
    {

    }
}
