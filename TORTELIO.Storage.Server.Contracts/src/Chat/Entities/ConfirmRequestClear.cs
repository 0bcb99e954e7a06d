/*
 * Names an entry by UserId and NameKey, the same pair that ConfirmRequestsAdd carries.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public class ConfirmRequestClear
    {
        public long UserId { get; set; }

        public string NameKey { get; set; }
    }
}
