/*
 * Room kinds numbered 0 to 18 with no gaps, from Private to TransferExternalCall.
 * ChatRoomInfoTypes.Get parses text into these values, and the explicit numbers keep existing
 * values fixed when members are added.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum ChatRoomInfoTypesEnum
    {
        Private = 0,

        Group = 1,

        Public = 2,

        Channel = 3,

        PrivChannel = 4,

        Person = 5,

        PersonSec = 6,

        Call = 7,
        GroupCall = 8,
        BroadCast = 9,
        VideoCall = 10,
        VideoGroupCall = 11,
        VideoBroadCast = 12,

        CallWith = 13,
        ConfNoVideo = 14,
        ExternalCall = 15,
        PostChannel = 16,
        TransferCall = 17,
        TransferExternalCall = 18
    }
}
