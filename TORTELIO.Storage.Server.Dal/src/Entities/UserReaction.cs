/*
 * Records a user's reaction to an entity id with an int Type and an optional Timestamp. It has the
 * same shape as UserFavorite and UserRead.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    public sealed class UserReaction
    {
        public long Id { get; set; }

        public long EntityId { get; set; }

        public int Type { get; set; }

        public long UserId { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
