/*
 * Reaction summary response: a list of counters, each carrying an id, an integer type and a count.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    public sealed class UserReactionModel
    {
        public List<UserReactionCounterModel> Items { get; set; }
    }

    public sealed class UserReactionCounterModel
    {
        public long Count { get; set; }

        public long Id { get; set; }

        public int Type { get; set; }
    }
}
