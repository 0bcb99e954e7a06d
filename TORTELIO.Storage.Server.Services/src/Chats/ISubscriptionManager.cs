/*
 * Declares a user's subscriptions: listing, adding an array at once, updating one, reading feeds,
 * and deleting by request.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface ISubscriptionManager
    {
        /// <summary>
        /// Get list of subscriptions
        /// </summary>
        /// <param name="userId">User id.</param>
        /// <returns>IEnumerable subscription items</returns>
        IEnumerable<Subscription> List(long userId);

        /// <summary>
        /// Takes an array, so several subscriptions are added in one call.
        /// </summary>
        void AddNew(Subscription[] request, long userId);

        void Update(Subscription request, long userId);

        IEnumerable<SubscriptionFeed> Feeds(long userId);

        void Delete(SubscriptionDeleteRequest request, long userId);
    }
}
