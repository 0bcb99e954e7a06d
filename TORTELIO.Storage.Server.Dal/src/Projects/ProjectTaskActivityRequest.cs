/*
 * Selects activity of one task, optionally narrowed by activity ids and integer types, for a given
 * user.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public sealed class ProjectTaskActivityRequest
    {
        public List<long> Ids { get; set; }
        public long TaskId { get; set; }
        public List<int> Types { get; set; }

        public User User { get; set; }
    }
}
