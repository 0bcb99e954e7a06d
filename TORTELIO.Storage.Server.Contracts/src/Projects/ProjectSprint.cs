/*
 * Sealed record of one project sprint with no logic. StartDate, EndDate and Timestamp are
 * nullable, so a sprint may have no dates set. Flags, Status and Type are raw integers whose
 * meanings are not defined here.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Sprint of a project (table ProjectSprints).
    /// </summary>
    public sealed class ProjectSprint
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Color { get; set; }

        public int Flags { get; set; }

        public int Status { get; set; }

        public int Type { get; set; }

        public long AuthorId { get; set; }

        public long ProjectId { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
