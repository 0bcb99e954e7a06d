/*
 * Declares creating, reading and updating a single page on behalf of a user. Content travels as a
 * Newtonsoft JObject, both when read through GetContentAsync and when written through
 * UpdateContentAsync. Cover, title, icon and settings each have their own update call, while
 * UpdateAsync takes a whole PageRequest, the same type CreateAsync takes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageService
    {
        /// <summary>
        /// Returns a Guid.
        /// </summary>
        Task<Guid> CreateAsync(
            PageRequest request,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<PageDetailsDto> GetDetailsAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<JObject> GetContentAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Settings are read as a PageSettingsDto but written as a PageSettingsUpdate, two
        /// different types.
        /// </summary>
        Task<PageSettingsDto> GetSettingsAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The cover is written through its own PageCoverUpdate type rather than a plain value.
        /// </summary>
        Task UpdateCoverAsync(
            Guid pageId,
            PageCoverUpdate update,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// content is a JObject, the same type GetContentAsync returns.
        /// </summary>
        Task UpdateContentAsync(
            Guid pageId,
            JObject content,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task UpdateTitleAsync(
            Guid pageId,
            string title,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task UpdateIconAsync(
            Guid pageId,
            string icon,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a JObject, while the other update calls return no value.
        /// </summary>
        Task<JObject> UpdateAsync(
            Guid pageId,
            PageRequest request,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task UpdateSettingsAsync(
            Guid pageId,
            PageSettingsUpdate update,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
