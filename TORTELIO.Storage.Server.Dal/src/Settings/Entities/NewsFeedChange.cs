/*
 * Pairs an item id with the kind of change.
 */
namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    public class NewsFeedChange
    {
        public ChangeType Type { get; set; }

        public long Id { get; set; }
    }
}
