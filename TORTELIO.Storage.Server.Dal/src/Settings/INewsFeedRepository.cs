using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    /// <summary>
    /// News feed items of a customer and their links to users.
    /// </summary>
    public interface INewsFeedRepository
    {
        List<NewsFeed> CustomerNewsFeeds(int customerId);

        void Link(long userId, List<NewsFeedChange> changes);
    }
}
