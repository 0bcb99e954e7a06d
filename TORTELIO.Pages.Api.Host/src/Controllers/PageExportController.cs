/*
 * Offers PDF downloads of a page and of one of its stored versions for the signed-in user. Each
 * action checks the rate limit, asks the PDF export service for the rendered file and returns it
 * through Pdf. A DocumentConversionException is logged as a warning and answered with 502 and
 * ERR_EXPORT_PDF, with the conversion message appended to the text. Other exceptions are not
 * caught here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    /// <summary>
    /// The pageId GUID segment is part of the controller route, so both actions receive it, and a
    /// non-GUID id matches neither of them.
    /// </summary>
    [RequireUserRole]
    [Route ("v1/pages/{pageId:guid}")]
    public sealed class PageExportController : RateLimitedControllerBase
    {
        private readonly IPagePdfExportService _export;
        private readonly ILogger<PageExportController> _logger;

        public PageExportController (
            IRateLimiter rateLimiter,
            IPagePdfExportService export,
            ILogger<PageExportController> logger) : base (rateLimiter)
        {
            _export = export;
            _logger = logger;
        }

        [HttpGet ("pdf")]
        [UnexpectedApiError ("Cannot export", "ERR_EXPORT_PDF")]
        public async Task<IActionResult> ExportPage (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            try
            {
                var file = await _export.ExportPageAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Pdf (file);
            }
            catch (DocumentConversionException ex)
            {
                _logger.LogWarning (ex, "Экспорт страницы {PageId} в PDF не удался", pageId);
                // The exception message is embedded in the client-facing text after "Cannot
                // export: ".
                return StatusCode (StatusCodes.Status502BadGateway, new ApiErrorResponse ($"Cannot export: {ex.Message}", "ERR_EXPORT_PDF"));
            }
        }

        [HttpGet ("versions/{versionId:guid}/pdf")]
        [UnexpectedApiError ("Cannot export", "ERR_EXPORT_PDF")]
        public async Task<IActionResult> ExportVersion (Guid pageId, Guid versionId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            try
            {
                var file = await _export.ExportVersionAsync (pageId, versionId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Pdf (file);
            }
            catch (DocumentConversionException ex)
            {
                // Logs both ids, so a failed version export can be told apart from a failed export
                // of the current page.
                _logger.LogWarning (ex, "Экспорт версии {VersionId} страницы {PageId} в PDF не удался", versionId, pageId);
                return StatusCode (StatusCodes.Status502BadGateway, new ApiErrorResponse ($"Cannot export: {ex.Message}", "ERR_EXPORT_PDF"));
            }
        }

        /// <summary>
        /// Passing FileName makes ASP.NET Core send the bytes as an attachment under that download
        /// name, with the content type the export service chose.
        /// </summary>
        private FileContentResult Pdf (PageExportFile file)
            => File (file.Content, file.ContentType, file.FileName);
    }
}
