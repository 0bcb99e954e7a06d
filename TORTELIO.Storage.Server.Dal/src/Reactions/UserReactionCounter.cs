/*
 * Counts reactions of one integer type on one entity of a given entity type.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Reactions
{
    public sealed class UserReactionCounter
    {
        public int Count { get; set; }

        public int Type { get; set; }

        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }
    }
}
