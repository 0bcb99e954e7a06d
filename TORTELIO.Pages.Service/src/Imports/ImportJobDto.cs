/*
 * Snapshot of one import job: its identity, source, target workspace, progress and error. The
 * properties are init-only, so an instance cannot change once it is built.
 */
using System;

namespace TORTELIO.Pages.Service.Imports;

/// <summary>DTO de job de importação.</summary>
public sealed class ImportJobDto
{
    public Guid JobId { get; init; }
    public string Status { get; init; }
    public string Source { get; init; }
    public string ImportType { get; init; }
    public string FileName { get; init; }
    public Guid WorkspaceId { get; init; }
    public Guid? RootPageId { get; init; }
    public string BatchId { get; init; }
    /// <summary>
    /// These counters are nullable, so a job can leave them unset instead of reporting zero.
    /// </summary>
    public int? TotalPages { get; init; }
    public int? ProcessedPages { get; init; }
    public int? PagesCreated { get; init; }
    public int? AssetsStored { get; init; }
    public string ErrorMessage { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
