/*
 * Task record for project tracking. Its ids link it to a type, parent, author, performer, role and
 * sprint, and the time figures are plain longs.
 */
using System;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    public sealed class ProjectTask
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public long TypeId { get; set; }
        public long ParentId { get; set; }
        public long AuthorId { get; set; }
        public long PerformerId { get; set; }
        public long PerformerRoleId { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Status and Priority are raw ints, not enums, so this type applies no range check to
        /// them.
        /// </summary>
        public int Status { get; set; }
        public long SprintId { get; set; }
        public long TimeLeft { get; set; }
        public long TimeSpent { get; set; }
        public long Estimated { get; set; }
        /// <summary>
        /// Both dates are nullable, so a task can exist with neither date set.
        /// </summary>
        public DateTime? Timestamp { get; set; }
        public DateTime? Updated { get; set; }
        /// <summary>
        /// Мапится с таблицей и сочиняется вместе с Task для более удобного представления данных
        /// </summary>
        public bool HasLinks { get; set; }
    }
}
