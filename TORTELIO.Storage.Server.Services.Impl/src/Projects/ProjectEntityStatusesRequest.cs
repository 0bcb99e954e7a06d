/*
 * Plain data holder with no behaviour of its own: a list of entity ids, one entity type, and an
 * only-for-current flag.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
    public sealed class ProjectEntityStatusesRequest
    {
        public List<long> EntityIds { get; set; }
        public EntityTypes EntityType { get; set; }
        public bool OnlyForCurrent { get; set; }
    }
}
