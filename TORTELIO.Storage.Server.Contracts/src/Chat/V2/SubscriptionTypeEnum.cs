/*
 * Deleted is -1; an unassigned value reads as Default (0).
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2
{
    public enum SubscriptionTypeEnum
    {
        Deleted = -1,
        Default = 0,
        Public = 1,
        Private = 2,
    }
}
