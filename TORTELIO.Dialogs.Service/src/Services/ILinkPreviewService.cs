/*
 * Fetches a preview for one URL; the result may be null.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface ILinkPreviewService
{
    Task<LinkPreviewDto?> GetAsync (string url, CancellationToken cancellationToken);
}
