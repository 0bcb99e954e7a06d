/*
 * Carries a single DropOld flag for a contact reindex message.
 */
namespace TORTELIO.Storage.Server.Contracts.Contacts
{
    public sealed class ReindexContactMessage
    {
        public bool DropOld { get; set; }
    }
}
