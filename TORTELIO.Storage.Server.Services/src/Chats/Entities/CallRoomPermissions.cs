/*
 * Values are implicit, AddUsers 0 and RemoveUsers 1, so reordering changes them.
 */
namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    public enum CallRoomPermissions
    {
        AddUsers,

        RemoveUsers
    }
}
