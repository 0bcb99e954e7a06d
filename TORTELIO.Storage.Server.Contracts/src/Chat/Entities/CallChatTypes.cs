/*
 * Call kinds 0 to 3. The same-named ChatRoomInfoTypesEnum members hold 7, 8, 10 and 11, so a cast
 * between the two enums does not match names.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum CallChatTypes
    {
        Call = 0,
        GroupCall = 1,
        VideoCall = 2,
        VideoGroupCall = 3,
    }
}
