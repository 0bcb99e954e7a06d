/*
 * What a filter does on a match: move or remove, an optional target folder, read and favorite
 * marks, a stop flag for later filters, a copy address and an auto-reply.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsFilterAction
    {
        public EmailFilterAction Type { get; set; }


        public long? MoveToFolderId { get; set; }


        public bool MarkAsRead { get; set; }


        public bool MarkAsFavorite { get; set; }


        public bool IsStopCheckOtherFilters { get; set; }


        public string SendCopyToEmail { get; set; }


        public EmailSettingsFilterAutoReply AutoReply { get; set; }
    }
}
