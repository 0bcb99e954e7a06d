/*
 * Page of forms of any item type, with pagination as a loose map and the sort applied.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormsPageDto<T>
{
    public IReadOnlyList<T> Forms { get; init; }

    public IReadOnlyDictionary<string, object> Pagination { get; init; }

    public string AppliedSort { get; init; }
}
