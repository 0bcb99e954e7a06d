/*
 * Filters project tasks by project, performer, sprint and author id lists, an optional parent
 * task, task statuses and a text pattern, on behalf of a user.
 */
using TORTELIO.Storage.Server.Contracts.Projects;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public sealed class GetProjectTaskRequest
    {
        public List<long> ProjectIds { get; set; }
        public List<long> PerformerIds { get; set; }
        public List<long> SprintIds { get; set; }
        public List<long> AuthorIds { get; set; }
        public long? ParentId { get; set; }
        public List<ProjectTaskStatus> Statuses { get; set; }

        public string Like { get; set; }

        public User User { get; set; }
    }
}
