/*
 * Carries a single DropOld flag for an email reindex message.
 */
namespace TORTELIO.Storage.Server.Contracts.Contacts
{
    public sealed class ReindexEmailMessage
    {
        public bool DropOld { get; set; }
    }
}
