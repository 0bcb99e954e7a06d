/*
 * One activity on a task in a project, typed by ProjectTaskActivityType. It can have a parent
 * activity and carries raw Json text, attachment file ids and a list of ChangeItems.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskActivity
    {
        public long Id { get; set; }

        public long AuthorId { get; set; }

        public long TaskId { get; set; }

        public long ProjectId { get; set; }

        public long? ParentId { get; set; }

        public string Description { get; set; }

        public ProjectTaskActivityType Type { get; set; }

        /// <summary>
        /// Json is stored as a string here, while ProjectTaskActivityModel exposes the same field
        /// as dynamic.
        /// </summary>
        public string Json { get; set; }

        /// <summary>
        /// Есть ли вложения к комментарию?
        /// </summary>
        public bool HasAttachments { get; set; }

        /// <summary>
        /// Идентификаторы вложений
        /// </summary>
        public List<long> FileIds { get; set; }

        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// ChangeItems exists only on this class, not on the model.
        /// </summary>
        public List<ChangeItem> ChangeItems { get; set; }
    }
}
