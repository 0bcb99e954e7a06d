/*
 * Mutable row with a UserId, two sort-mode names held as strings, and an update time; it has no
 * separate Id property.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>Per-user forms table preferences.</summary>
    public sealed class UserFormPreferencesEntity
    {
        public long UserId { get; set; }
        public string PrivateFormsSortMode { get; set; }
        public string OverviewFormsSortMode { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
