/*
 * Declares fetching a PublicPageDto from one string holding a page id or a short URL, plus a pin
 * string, without any user id.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPublicPageService
    {
        Task<PublicPageDto> GetAsync(
            string pageIdOrShortUrl,
            string pin,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
