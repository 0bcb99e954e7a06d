/*
 * Pairs a named id with a count, as a filter option with its tally.
 */
namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    public class ProfileCountedFilter
    {
        public string Name { get; set; }

        public long Id { get; set; }

        public long Count { get; set; }
    }
}
