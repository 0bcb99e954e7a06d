/*
 * One activity entry on a project task: author, text, a type number, an attachments flag, a
 * free-form Json payload and an optional timestamp.
 */
using TORTELIO.Storage.Server.Dal.Files;
using System;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Активности в задачах проектов
    /// </summary>
    public sealed class ProjectTaskActivity
    {
        public long Id { get; set; }
        public long AuthorId { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public bool HasAttachments { get; set; }
        public string Json { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
