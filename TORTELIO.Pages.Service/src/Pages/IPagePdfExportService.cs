/*
 * Declares export of a page, or of one of its versions, for a user; both calls return a
 * PageExportFile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPagePdfExportService
    {
        Task<PageExportFile> ExportPageAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes a versionId in addition to the page id.
        /// </summary>
        Task<PageExportFile> ExportVersionAsync(
            Guid pageId,
            Guid versionId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
