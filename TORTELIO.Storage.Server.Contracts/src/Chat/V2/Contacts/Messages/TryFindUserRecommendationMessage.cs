/*
 * Message carrying a single user id for a recommendation lookup.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class TryFindUserRecommendationMessage
    {
        public long UserId { get; set; }
    }
}
