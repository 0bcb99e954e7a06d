/*
 * Participant states with fixed values 0 to 7; Unknown is 0, the default of an unset field.
 */
namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    public enum CallRoomParticipantStatus
    {
        Unknown = 0,

        Active = 1,

        WaitingForInvite = 2,

        Invited = 3,

        Declined = 4,

        Blocked = 5,
        Leaved = 6,
        Removed = 7
    }
}
