/*
 * Contract for one user's saved sort modes on the two Forms grids: a single read returns the
 * user's preferences entity, and each grid's mode is written through its own save method.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Dal.Forms;

/// <summary>Per-user GridView sort preferences for the two Forms pages.</summary>
public interface IUserFormPreferencesRepository
{
    Task<UserFormPreferencesEntity> GetAsync (long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The timestamp comes from the caller rather than being read inside the method; the overview
    /// save below takes it the same way.
    /// </summary>
    Task SavePrivateSortAsync (long userId, FormSortMode mode, DateTime now, CancellationToken cancellationToken = default);

    Task SaveOverviewSortAsync (long userId, OverviewFormsSortMode mode, DateTime now, CancellationToken cancellationToken = default);
}
