/*
 * Lists a user's forms in two views: a private list paged by the repository, and an overview that
 * merges the user's own active forms with forms reached through shortcuts, then filters, sorts and
 * pages them in memory. Each list first resolves a sort mode, taken in order from an explicit sort
 * string, then the legacy sort-by/order pair, then the user's saved preference, then a default.
 * Saving a sort writes only the preference. Reordering rewrites the order values of all active
 * private forms and switches the private sort to ORDER_ASC, both inside one unit-of-work
 * transaction.
 */
using System.Globalization;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Impl.Forms;

public sealed class FormListService : IFormListService
{
  private readonly IFormRepository _forms;
  private readonly IUserFormShortcutRepository _shortcuts;
  private readonly IUserFormPreferencesRepository _preferences;
  private readonly IFormAccessService _access;
  private readonly IPagesUnitOfWork _unitOfWork;

  /// <summary>
  /// Source labels for overview entries: OWN marks forms from the user's own active list, SHARED
  /// marks forms reached through a shortcut.
  /// </summary>
  private const string Own = "OWN";
  private const string Shared = "SHARED";

  public FormListService(IFormRepository forms, IUserFormShortcutRepository shortcuts,
    IUserFormPreferencesRepository preferences, IFormAccessService access, IPagesUnitOfWork unitOfWork)
  {
    _forms = forms;
    _shortcuts = shortcuts;
    _preferences = preferences;
    _access = access;
    _unitOfWork = unitOfWork;
  }

  public async Task<FormsPageDto<FormDto>> ListPrivateAsync(long userId, int offset, int limit, string? search,
    string? sort, string? legacySortBy, string? legacyOrder, CancellationToken cancellationToken = default)
  {
    var applied = await ResolvePrivateSortAsync(userId, sort, legacySortBy, legacyOrder, cancellationToken)
      .ConfigureAwait(false);
    // The offset is treated as a zero-based page index, not an item offset. A negative value
    // becomes 0, and a limit below 1 becomes 1, so the page math below never divides by zero.
    var page = Math.Max(0, offset);
    var size = Math.Max(1, limit);
    var trimmed = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
    var (items, total) = await _forms.GetActiveByUserPageAsync(userId, trimmed, applied, page, size, cancellationToken)
      .ConfigureAwait(false);

    // Integer ceiling division: a total of 25 with size 10 gives (25 + 9) / 10 = 3 pages, and a
    // total of 0 gives 0. "offset" and "page" both report the same page index.
    var totalPages = (int)((total + size - 1) / size);
    return new FormsPageDto<FormDto>
    {
      Forms = items.Select(FormMapper.ToDto).ToList(),
      Pagination = new Dictionary<string, object?>
      {
        ["offset"] = page,
        ["page"] = page,
        ["limit"] = size,
        ["count"] = items.Count,
        ["total"] = total,
        ["totalPages"] = totalPages,
        ["hasNext"] = page + 1 < totalPages,
        ["hasPrevious"] = page > 0
      },
      AppliedSort = applied.ToString()
    };
  }

  public async Task<FormSortMode> SavePrivateSortAsync(long userId, string? sort,
    CancellationToken cancellationToken = default)
  {
    // The mode is validated before anything is stored, so an unsupported value throws and leaves
    // the saved preference untouched.
    if (!FormSortModes.TryParse<FormSortMode>(sort, out var mode))
      throw new BadRequestException("Unsupported forms sort mode");

    await _preferences.SavePrivateSortAsync(userId, mode, DateTime.Now, cancellationToken).ConfigureAwait(false);
    return mode;
  }

  public async Task<FormsPageDto<OverviewFormDto>> ListOverviewAsync(long userId, int offset, int limit,
    string? search, string? sort, string? legacySortBy, string? legacyOrder,
    CancellationToken cancellationToken = default)
  {
    var applied = await ResolveOverviewSortAsync(userId, sort, legacySortBy, legacyOrder, cancellationToken)
      .ConfigureAwait(false);
    var page = Math.Max(0, offset);
    var size = Math.Max(1, limit);
    // The term is trimmed and lower-cased with the invariant culture once, so the filter below can
    // do a case-insensitive ordinal substring match against names lowered the same way.
    var term = string.IsNullOrWhiteSpace(search) ? null : search.Trim().ToLower(CultureInfo.InvariantCulture);

    var merged = new List<OverviewFormDto>();
    var seen = new HashSet<Guid>();

    // Own forms first, then shortcut-resolved forms not already present.
    foreach (var form in await _forms.GetActiveByUserAsync(userId, cancellationToken).ConfigureAwait(false))
      if (seen.Add(form.Id))
        merged.Add(ToOverview(form, Own, "OWNER", null));

    var shortcuts = await _shortcuts.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false);
    foreach (var shortcut in shortcuts)
    {
      // A form already added, whether owned or from an earlier shortcut, is skipped. Each form id
      // therefore appears once, and ownership wins over a shortcut.
      if (seen.Contains(shortcut.FormId)) continue;

      var form = await _forms.GetByIdAsync(shortcut.FormId, cancellationToken).ConfigureAwait(false);
      // Shortcuts to forms that no longer exist or are deleted are dropped without error.
      if (form is null || FormMapper.IsDeleted(form)) continue;

      // Access is checked for each shortcut form, and the effective role is recorded as a string.
      // Forms whose role does not allow VIEW are left out.
      var role = await _access.GetEffectiveAccessAsync(form, userId, true, cancellationToken).ConfigureAwait(false);
      if (!FormAccessService.Allows(role, FormAccess.VIEW)) continue;

      // The id is marked as seen only after the form passes every check, so a later shortcut to
      // the same id is checked again.
      seen.Add(form.Id);
      merged.Add(ToOverview(form, Shared, role.ToString(), shortcut.CreatedAt));
    }

    // Forms with a null name never match a search term; they appear only when no term is given.
    var filtered = merged
      .Where(f => term is null || (f.Name?.ToLower(CultureInfo.InvariantCulture).Contains(term, StringComparison.Ordinal) ?? false))
      .OrderBy(f => f, new OverviewComparer(applied))
      .ToList();

    var total = filtered.Count;
    // The product is computed as long so a huge page index cannot overflow int. Clamping start to
    // the total turns a page past the end into an empty range: total 25, size 10, page 3 gives
    // start 25, end 25 and no items.
    var start = (int)Math.Min((long)page * size, total);
    var end = Math.Min(start + size, total);
    var pageItems = filtered.GetRange(start, end - start);
    var totalPages = total == 0 ? 0 : (int)Math.Ceiling((double)total / size);

    return new FormsPageDto<OverviewFormDto>
    {
      Forms = pageItems,
      Pagination = new Dictionary<string, object?>
      {
        ["offset"] = page,
        ["page"] = page,
        ["limit"] = size,
        ["count"] = pageItems.Count,
        ["total"] = total,
        ["totalPages"] = totalPages,
        ["hasNext"] = page + 1 < totalPages,
        ["hasPrevious"] = page > 0
      },
      AppliedSort = applied.ToString()
    };
  }

  public async Task<OverviewFormsSortMode> SaveOverviewSortAsync(long userId, string? sort,
    CancellationToken cancellationToken = default)
  {
    if (!FormSortModes.TryParse<OverviewFormsSortMode>(sort, out var mode))
      throw new BadRequestException("Unsupported overview forms sort mode");

    await _preferences.SaveOverviewSortAsync(userId, mode, DateTime.Now, cancellationToken).ConfigureAwait(false);
    return mode;
  }

  /// <summary>
  /// The ids must be a permutation of the user's active private forms: not empty, no duplicates,
  /// the same count, and every id known. Each id's index in the list becomes its stored order
  /// value.
  /// </summary>
  public async Task<FormSortMode> ReorderAsync(long userId, IReadOnlyList<Guid> orderedFormIds,
    CancellationToken cancellationToken = default)
  {
    if (orderedFormIds is null || orderedFormIds.Count == 0)
      throw new BadRequestException("orderedFormIds is required");

    // The transaction is opened before the active forms are read, so validation and both writes
    // share it. CommitAsync is reached only after every check and write has succeeded.
    await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

    var active = await _forms.GetActiveByUserAsync(userId, cancellationToken).ConfigureAwait(false);
    if (active.Count == 0)
      throw new BadRequestException("No private forms found for reorder");
    if (orderedFormIds.Distinct().Count() != orderedFormIds.Count)
      throw new BadRequestException("orderedFormIds must not contain duplicates");
    // Together with the duplicate check above and the unknown-id check below, an equal count means
    // the list holds exactly the active set.
    if (orderedFormIds.Count != active.Count)
      throw new BadRequestException("orderedFormIds must contain all active private forms");

    var known = active.Select(f => f.Id).ToHashSet();
    if (orderedFormIds.Any(id => !known.Contains(id)))
      throw new BadRequestException("orderedFormIds contains unknown form id");

    // For example, [b, a, c] maps b to 0, a to 1 and c to 2.
    var ordering = new Dictionary<Guid, int>();
    for (var i = 0; i < orderedFormIds.Count; i++)
      ordering[orderedFormIds[i]] = i;

    await _forms.UpdateOrdersAsync(ordering, cancellationToken).ConfigureAwait(false);
    await _preferences.SavePrivateSortAsync(userId, FormSortMode.ORDER_ASC, DateTime.Now, cancellationToken)
      .ConfigureAwait(false);
    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    return FormSortMode.ORDER_ASC;
  }

  private async Task<FormSortMode> ResolvePrivateSortAsync(long userId, string? sort, string? legacySortBy,
    string? legacyOrder, CancellationToken cancellationToken)
  {
    if (!string.IsNullOrWhiteSpace(sort))
    {
      if (!FormSortModes.TryParse<FormSortMode>(sort, out var parsed))
        throw new BadRequestException("Unsupported forms sort mode");
      return parsed;
    }

    if (!string.IsNullOrWhiteSpace(legacySortBy) || !string.IsNullOrWhiteSpace(legacyOrder))
    {
      var legacy = FormSortModes.FromLegacyPrivate(legacySortBy, legacyOrder);
      if (legacy is null)
        throw new BadRequestException("Unsupported legacy forms sort arguments");
      return legacy.Value;
    }

    var prefs = await _preferences.GetAsync(userId, cancellationToken).ConfigureAwait(false);
    // A missing preferences row, or a stored value that is not an exact case-sensitive enum name,
    // falls back to ORDER_ASC.
    return prefs is not null && Enum.TryParse<FormSortMode>(prefs.PrivateFormsSortMode, false, out var saved)
      ? saved
      : FormSortMode.ORDER_ASC;
  }

  private async Task<OverviewFormsSortMode> ResolveOverviewSortAsync(long userId, string? sort, string? legacySortBy,
    string? legacyOrder, CancellationToken cancellationToken)
  {
    if (!string.IsNullOrWhiteSpace(sort))
    {
      if (!FormSortModes.TryParse<OverviewFormsSortMode>(sort, out var parsed))
        throw new BadRequestException("Unsupported overview forms sort mode");
      return parsed;
    }

    if (!string.IsNullOrWhiteSpace(legacySortBy) || !string.IsNullOrWhiteSpace(legacyOrder))
    {
      var legacy = FormSortModes.FromLegacyOverview(legacySortBy, legacyOrder);
      if (legacy is null)
        throw new BadRequestException("Unsupported legacy overview forms sort arguments");
      return legacy.Value;
    }

    var prefs = await _preferences.GetAsync(userId, cancellationToken).ConfigureAwait(false);
    // The same fallback rule applies as for the private sort, but the default here is
    // RESPONSES_COUNT_DESC.
    return prefs is not null && Enum.TryParse<OverviewFormsSortMode>(prefs.OverviewFormsSortMode, false, out var saved)
      ? saved
      : OverviewFormsSortMode.RESPONSES_COUNT_DESC;
  }

  /// <summary>
  /// A nullable public flag or submit count on the entity becomes false or 0 in the overview entry.
  /// </summary>
  private static OverviewFormDto ToOverview(FormEntity form, string source, string? role, DateTime? sharedAt) =>
    new()
    {
      Id = form.Id,
      Name = form.Name,
      Icon = form.Icon,
      WorkspaceId = form.WorkspaceId,
      IsPublic = form.IsPublic ?? false,
      CreatedAt = form.CreatedAt,
      UpdatedAt = form.UpdatedAt,
      SubmitCount = form.SubmitCount ?? 0,
      Source = source,
      Role = role,
      SharedAt = sharedAt
    };

  /// <summary>
  /// Sorts overview entries by the mode's primary key, then breaks ties by creation date and
  /// finally by id.
  /// </summary>
  private sealed class OverviewComparer : IComparer<OverviewFormDto>
  {
    private readonly OverviewFormsSortMode _mode;

    public OverviewComparer(OverviewFormsSortMode mode) => _mode = mode;

    public int Compare(OverviewFormDto? x, OverviewFormDto? y)
    {
      ArgumentNullException.ThrowIfNull(x);
      ArgumentNullException.ThrowIfNull(y);

      // RESPONSES_COUNT_ASC breaks ties by newest creation date first, then ascending id. The
      // default arm handles RESPONSES_COUNT_DESC and any other value.
      return _mode switch
      {
        OverviewFormsSortMode.NAME_ASC => Chain(
          Name(x, y, descending: false), Date(x.CreatedAt, y.CreatedAt, false), Id(x, y, false)),
        OverviewFormsSortMode.NAME_DESC => Chain(
          Name(x, y, descending: true), Date(x.CreatedAt, y.CreatedAt, true), Id(x, y, true)),
        OverviewFormsSortMode.CREATED_AT_ASC => Chain(
          Date(x.CreatedAt, y.CreatedAt, false), Id(x, y, false)),
        OverviewFormsSortMode.CREATED_AT_DESC => Chain(
          Date(x.CreatedAt, y.CreatedAt, true), Id(x, y, true)),
        OverviewFormsSortMode.UPDATED_AT_ASC => Chain(
          Date(x.UpdatedAt, y.UpdatedAt, false), Date(x.CreatedAt, y.CreatedAt, false), Id(x, y, false)),
        OverviewFormsSortMode.UPDATED_AT_DESC => Chain(
          Date(x.UpdatedAt, y.UpdatedAt, true), Date(x.CreatedAt, y.CreatedAt, true), Id(x, y, true)),
        OverviewFormsSortMode.RESPONSES_COUNT_ASC => Chain(
          x.SubmitCount.CompareTo(y.SubmitCount), Date(x.CreatedAt, y.CreatedAt, true), Id(x, y, false)),
        _ => Chain(
          y.SubmitCount.CompareTo(x.SubmitCount), Date(x.CreatedAt, y.CreatedAt, true), Id(x, y, true))
      };
    }

    /// <summary>
    /// Returns the first non-zero comparison, or 0 when every key ties. All arguments are computed
    /// before the call.
    /// </summary>
    private static int Chain(params int[] results) => results.FirstOrDefault(r => r != 0);

    private static int Name(OverviewFormDto x, OverviewFormDto y, bool descending)
    {
      // The null test returns before any negation, so a null name sorts after a non-null one in
      // both directions.
      if (x.Name is null || y.Name is null)
        return x.Name is null ? (y.Name is null ? 0 : 1) : -1;

      var c = StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
      return descending ? -c : c;
    }

    private static int Date(DateTime? x, DateTime? y, bool descending)
    {
      // A missing date sorts after a present one in both directions, because the result is
      // returned before it could be flipped.
      if (!x.HasValue || !y.HasValue)
        return x.HasValue ? -1 : (y.HasValue ? 1 : 0);

      var c = x.Value.CompareTo(y.Value);
      return descending ? -c : c;
    }

    private static int Id(OverviewFormDto x, OverviewFormDto y, bool descending)
    {
      // Only the sign of the comparer's result is flipped for a descending sort.
      var c = JavaUuidComparer.Instance.Compare(x.Id, y.Id);
      return descending ? -c : c;
    }
  }
}
