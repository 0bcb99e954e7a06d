/*
 * Contract for form rows. It covers lookup by id or public token, paged lists of a user's active
 * forms and of a workspace's trash, order maintenance, insert, update and delete, and submit
 * counter changes. Both paged calls return the page's items together with a long Total.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Dal.Forms
{
    public interface IFormRepository
    {
        Task<FormEntity?> GetByIdAsync (Guid id, CancellationToken cancellationToken = default);
        Task<bool> ExistsByPublicTokenAsync (string publicToken, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<FormEntity>> GetActiveByUserAsync (long userId, CancellationToken cancellationToken = default);
        /// <summary>
        /// search is nullable and sort takes a FormSortMode; page and size are plain ints with no
        /// range stated here.
        /// </summary>
        Task<(IReadOnlyList<FormEntity> Items, long Total)> GetActiveByUserPageAsync (
            long userId,
            string? search,
            FormSortMode sort,
            int page,
            int size,
            CancellationToken cancellationToken = default);
        Task<int?> GetLastOrderAsync (long userId, CancellationToken cancellationToken = default);
        Task<(IReadOnlyList<FormEntity> Items, long Total)> GetTrashPageAsync (
            Guid workspaceId,
            string? search,
            int page,
            int size,
            CancellationToken cancellationToken = default);
        Task InsertAsync (FormEntity form, CancellationToken cancellationToken = default);
        Task UpdateAsync (FormEntity form, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a map from form id to new order, so many orders are passed in one call.
        /// </summary>
        Task UpdateOrdersAsync (IReadOnlyDictionary<Guid, int> orders, CancellationToken cancellationToken = default);
        Task DeleteAsync (Guid id, CancellationToken cancellationToken = default);
        Task<FormEntity?> GetByPublicTokenAsync (string publicToken, CancellationToken cancellationToken = default);
        /// <summary>
        /// Increment and decrement take only the form id, so the caller sends no new SubmitCount
        /// value.
        /// </summary>
        Task IncrementSubmitCountAsync (Guid id, CancellationToken cancellationToken = default);
        Task DecrementSubmitCountAsync (Guid id, CancellationToken cancellationToken = default);
    }
}
