/*
 * Stores and reads a page's PIN in page_pins, together with a count of failed attempts.
 * GetByPageAsync returns the row, including the id that SetFailedAttemptsAsync takes. SetPinAsync
 * writes a new PIN for a page and restarts the count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages;

/// <summary>PIN lock is per-page state.</summary>
public sealed class PagePinRepository: PagesRepositoryBase, IPagePinRepository
{
	public PagePinRepository (PagesConnectionFactory connectionFactory): base (connectionFactory) {}

	/// <summary>
	/// If a page has several rows, the one with the smallest id is returned.
	/// </summary>
	public Task<PagePinEntity?> GetByPageAsync (Guid pageId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<PagePinEntity> ("SELECT " + Cols ("{0}.id AS \"Id\", {0}.pageid AS \"PageId\", {0}.pin AS \"Pin\", {0}.failedattempts AS \"FailedAttempts\"", "p") + " FROM page_pins p WHERE p.pageid = @pageId ORDER BY p.id LIMIT 1",
			new { pageId }, cancellationToken);

	public Task SetFailedAttemptsAsync (long id, int failedAttempts, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"UPDATE page_pins SET failedattempts = @failedAttempts WHERE id = @id",
			new { id, failedAttempts }, cancellationToken);

	/// <summary>
	/// Updates the page's existing rows, or inserts one when the update matched nothing. Either way
	/// failedattempts goes back to 0.
	/// </summary>
	public Task SetPinAsync (Guid pageId, string pin, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"WITH upd AS (UPDATE page_pins SET pin = @pin, failedattempts = 0 WHERE pageid = @pageId RETURNING id)
				INSERT INTO page_pins (pageid, pin, failedattempts)
				SELECT @pageId, @pin, 0 WHERE NOT EXISTS (SELECT 1 FROM upd)",
			new { pageId, pin }, cancellationToken);
}
