/*
 * Size comparison operators; the numbers are not ordered by strictness, so compare members by
 * name.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public enum CompareType
    {
        Equal = 1,

        MoreThan = 2,

        LessThan = 4,

        MoreOrEqual = 3,

        LessOrEqual = 5,
    }
}
