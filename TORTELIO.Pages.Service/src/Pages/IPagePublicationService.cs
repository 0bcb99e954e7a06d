/*
 * Declares one call that sets a page's public flag for a user, also taking an includeChildren flag
 * and a publicLang string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPagePublicationService
    {
        Task SetPublicAsync(
            Guid pageId,
            bool isPublic,
            bool includeChildren,
            string publicLang,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
