/*
 * An email signature text and whether to add it to new messages and to replies.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class EmailSettingsSign
    {
        public string Value { get; set; }


        public bool IsAddToNew { get; set; }


        public bool IsAddToReply { get; set; }
    }
}
