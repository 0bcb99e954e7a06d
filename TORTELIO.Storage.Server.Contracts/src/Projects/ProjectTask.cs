/*
 * Project task record. It holds the task type, author, optional parent, performer or performer
 * role, priority, order, status id, sprint and project, along with dates, time-tracking values and
 * flags.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTask
    {
        public long Id { get; set; }

        public long TypeId { get; set; }

        public long AuthorId { get; set; }

        public long? ParentId { get; set; }

        public long? PerformerId { get; set; }

        public long? PerformerRoleId { get; set; }

        public int Priority { get; set; }

        public long Order { get; set; }

        /// <summary>
        /// Status is a nullable long id, not an enum value.
        /// </summary>
        public long? Status { get; set; }

        public string Key { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public long? SprintId { get; set; }

        public long ProjectId { get; set; }

        public DateTime? Timestamp { get; set; }

        public DateTime? Updated { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? DueDate { get; set; }

        public long? Estimated { get; set; }

        public long? TimeLeft { get; set; }

        public long? TimeSpent { get; set; }

        /// <summary>
        /// These three are only flags; the task itself holds no collections of links, attributes or
        /// attachments.
        /// </summary>
        public bool HasLinks { get; set; }

        public bool HasAttributes { get; set; }

        public bool HasAttachments { get; set; }
    }
}
