using System;

using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Pages;

/// <summary>
/// Entrada do snapshot transacional de versão de página.
/// </summary>
public sealed class PageSnapshotRequest
{
    public Guid PageId { get; init; }

    /// <summary>null = execução sem usuário.</summary>
    public long? UserId { get; init; }

    public PageVersionAction Action { get; init; }

    public string Comment { get; init; }

    public Guid? SourceVersionId { get; init; }

    public string Label { get; init; }
}
