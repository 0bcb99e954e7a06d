/*
 * An unassigned value reads as Move (0), the first action.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
    public enum EmailFilterAction
    {
        Move = 0,
        Remove = 1,
        AutoReply = 2,
        SentCopy = 3
    }
}
