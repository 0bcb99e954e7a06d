/*
 * Same fields as ProjectTaskActivity but without ChangeItems, with Json exposed as dynamic so
 * callers can read its members without a fixed type.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskActivityModel
    {
        public long Id { get; set; }

        public long AuthorId { get; set; }

        public long TaskId { get; set; }

        public long ProjectId { get; set; }

        public long? ParentId { get; set; }

        public string Description { get; set; }

        public ProjectTaskActivityType Type { get; set; }

        /// <summary>
        /// Member access on a dynamic value is checked only at run time, so a missing member throws
        /// only when it is read.
        /// </summary>
        public dynamic Json { get; set; }

        /// <summary>
        /// Есть ли вложения к комментарию?
        /// </summary>
        public bool HasAttachments { get; set; }

        /// <summary>
        /// Идентификаторы вложений
        /// </summary>
        public List<long> FileIds { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
