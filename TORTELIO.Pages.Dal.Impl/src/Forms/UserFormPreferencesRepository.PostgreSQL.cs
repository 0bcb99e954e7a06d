/*
 * Keeps one row per user in user_form_preferences holding two sort modes, one for the private
 * forms list and one for the overview list. Each mode is stored as the enum member's name, and
 * each save is a single upsert on user_id.
 */
using Dapper;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class UserFormPreferencesRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IUserFormPreferencesRepository
{
	/// <summary>
	/// Written only when SaveOverviewSortAsync creates the row, to fill the private column.
	/// </summary>
	private const string DefaultPrivateSort = "ORDER_ASC";

	/// <summary>
	/// Written only when SavePrivateSortAsync creates the row, to fill the overview column.
	/// </summary>
	private const string DefaultOverviewSort = "RESPONSES_COUNT_DESC";

	// Each Save* writes only its own sort column: a create/change-sort race must not
	// clobber the other page's preference.
	public Task<UserFormPreferencesEntity?> GetAsync(long userId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<UserFormPreferencesEntity>(
			"SELECT " + Cols(
				"{0}.user_id AS \"UserId\", {0}.private_forms_sort_mode AS \"PrivateFormsSortMode\", {0}.overview_forms_sort_mode AS \"OverviewFormsSortMode\", {0}.updated_at AS \"UpdatedAt\"", "p")
				+ " FROM user_form_preferences p WHERE p.user_id = @userId",
			new { userId },
			cancellationToken);

	/// <summary>
	/// For a user with no row, saving NAME_ASC inserts (NAME_ASC, RESPONSES_COUNT_DESC). Later
	/// saves take the conflict branch, which sets only private_forms_sort_mode and updated_at.
	/// </summary>
	public Task SavePrivateSortAsync(long userId, FormSortMode mode, DateTime now, CancellationToken cancellationToken = default)
		=> ExecuteAsync(
			"INSERT INTO user_form_preferences (user_id, private_forms_sort_mode, overview_forms_sort_mode, updated_at)" + "\n\t\t\t\tVALUES (@userId, @mode, @other, @now)" + "\n\t\t\t\tON CONFLICT (user_id) DO UPDATE SET private_forms_sort_mode = EXCLUDED.private_forms_sort_mode, updated_at = EXCLUDED.updated_at",
			new { userId, mode = mode.ToString(), other = DefaultOverviewSort, now },
			cancellationToken);

	/// <summary>
	/// Mirrors SavePrivateSortAsync: a new row gets ORDER_ASC as its private sort, and a conflict
	/// updates only the overview column and updated_at.
	/// </summary>
	public Task SaveOverviewSortAsync(long userId, OverviewFormsSortMode mode, DateTime now, CancellationToken cancellationToken = default)
		=> ExecuteAsync(
			"INSERT INTO user_form_preferences (user_id, private_forms_sort_mode, overview_forms_sort_mode, updated_at)" + "\n\t\t\t\tVALUES (@userId, @other, @mode, @now)" + "\n\t\t\t\tON CONFLICT (user_id) DO UPDATE SET overview_forms_sort_mode = EXCLUDED.overview_forms_sort_mode, updated_at = EXCLUDED.updated_at",
			new { userId, mode = mode.ToString(), other = DefaultPrivateSort, now },
			cancellationToken);
}
