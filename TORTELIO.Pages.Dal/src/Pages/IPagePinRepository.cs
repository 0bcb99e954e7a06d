using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>Per-page PIN protection (<c>tb_page_pins</c>); a hash only, the plain value is only ever in memory.</summary>
public interface IPagePinRepository
{
    /// <summary>The page's own PIN row, or null — an inheriting page has none.</summary>
    Task<PagePinEntity?> GetByPageAsync (Guid pageId, CancellationToken cancellationToken = default);

    /// <summary>Records a wrong attempt or wipes the counter back to zero on a right one.</summary>
    Task SetFailedAttemptsAsync (long id, int failedAttempts, CancellationToken cancellationToken = default);

    /// <summary>Replaces or creates the hash and resets the counter, in one transaction.</summary>
    Task SetPinAsync (Guid pageId, string pin, CancellationToken cancellationToken = default);
}
