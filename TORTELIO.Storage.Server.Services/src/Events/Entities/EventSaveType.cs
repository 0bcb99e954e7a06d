/*
 * Enumerates five save modes. All has the value 0 and is what an unset field holds.
 */
namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    public enum EventSaveType
    {
        All,
        DoNotSaveParticipants,
        Copy,
        Create,
        ThisEvent
    }
}
