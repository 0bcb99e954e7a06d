/*
 * Mutable row tracking one import job. Status, Source and ImportType are plain strings rather than
 * enum values. The job's place is given by a workspace and an optional parent page, and
 * ParentJobId and BatchId can tie it to another job or to a shared batch label.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Durable external-document import job.
    /// </summary>
    public sealed class ImportJobEntity
    {
        public Guid Id { get; set; }
        public string Status { get; set; }
        public string Source { get; set; }
        public Guid WorkspaceId { get; set; }
        public Guid? ParentId { get; set; }
        public string Title { get; set; }
        public long CreatedBy { get; set; }
        /// <summary>
        /// TotalPages, ProcessedPages and the other counters are nullable, so a progress ratio
        /// cannot be formed until TotalPages is set; for example, 3 processed of 12 total is a
        /// quarter of the pages.
        /// </summary>
        public int? TotalPages { get; set; }
        public int? ProcessedPages { get; set; }
        public int? PagesCreated { get; set; }
        public int? AssetsStored { get; set; }
        public Guid? RootPageId { get; set; }
        public Guid? ParentJobId { get; set; }
        public string BatchId { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        // ZIP-folder import fields.
        public string ZipFileId { get; set; }
        public string ImportType { get; set; }
        // File-based import: the source document's file id.
        public string FileId { get; set; }
    }
}
