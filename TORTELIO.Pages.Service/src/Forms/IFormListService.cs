/*
 * Declares two paged form lists for one user, a private list and an overview list, each taking
 * search and sort input, plus saving each list's sort mode and reordering forms.
 */
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Forms;

public interface IFormListService
{
    /// <summary>
    /// Takes a sort string as well as a legacy sort-by and order pair; the returned page names the
    /// sort in effect in AppliedSort.
    /// </summary>
    Task<FormsPageDto<FormDto>> ListPrivateAsync(
        long userId,
        int offset,
        int limit,
        string search,
        string sort,
        string legacySortBy,
        string legacyOrder,
        CancellationToken cancellationToken = default);

    Task<FormSortMode> SavePrivateSortAsync(long userId, string sort, CancellationToken cancellationToken = default);

    Task<FormsPageDto<OverviewFormDto>> ListOverviewAsync(
        long userId,
        int offset,
        int limit,
        string search,
        string sort,
        string legacySortBy,
        string legacyOrder,
        CancellationToken cancellationToken = default);

    Task<OverviewFormsSortMode> SaveOverviewSortAsync(
        long userId,
        string sort,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The ordered id list sets the new order, and the call returns a FormSortMode.
    /// </summary>
    Task<FormSortMode> ReorderAsync(
        long userId,
        IReadOnlyList<Guid> orderedFormIds,
        CancellationToken cancellationToken = default);
}
