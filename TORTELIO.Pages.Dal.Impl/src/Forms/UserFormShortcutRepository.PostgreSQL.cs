/*
 * Keeps per-user shortcuts to forms in user_form_shortcut, each tied to a workspace. Shortcuts are
 * listed in display order, added idempotently, and removed for one user or for a whole form.
 */
using Dapper;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class UserFormShortcutRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IUserFormShortcutRepository
{
	/// <summary>
	/// sort_order is read as Order. created_at and id break ties, so shortcuts that share an order
	/// keep a fixed sequence.
	/// </summary>
	public Task<IReadOnlyList<UserFormShortcutEntity>> GetByUserAsync(long userId, CancellationToken cancellationToken = default)
		=> QueryAsync<UserFormShortcutEntity>(
			"SELECT " + Cols(
				"{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.form_id AS \"FormId\", {0}.workspace_id AS \"WorkspaceId\", {0}.sort_order AS \"Order\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"", "s") + " FROM user_form_shortcut s WHERE s.user_id = @userId ORDER BY s.sort_order, s.created_at, s.id",
			new { userId },
			cancellationToken);

	/// <summary>
	/// Every new shortcut gets sort_order 0. If one already exists for this user, form and
	/// workspace, nothing changes, including its order and created_at, and the new Guid goes
	/// unused.
	/// </summary>
	public Task EnsureAsync(long userId, Guid formId, Guid workspaceId, DateTime createdAt, CancellationToken cancellationToken = default)
		=> ExecuteAsync(
			"INSERT INTO user_form_shortcut (id, user_id, form_id, workspace_id, sort_order, created_at)" + "\n\t\t\t\tVALUES (@id, @userId, @formId, @workspaceId, 0, @createdAt)" + "\n\t\t\t\tON CONFLICT (user_id, form_id, workspace_id) DO NOTHING",
			new { id = Guid.NewGuid(), userId, formId, workspaceId, createdAt },
			cancellationToken);

	/// <summary>
	/// Removes the user's shortcut to the form in every workspace.
	/// </summary>
	public Task DeleteAsync(long userId, Guid formId, CancellationToken cancellationToken = default)
		=> ExecuteAsync("DELETE FROM user_form_shortcut WHERE user_id = @userId AND form_id = @formId", new { userId, formId }, cancellationToken);

	/// <summary>
	/// Removes every user's shortcut to the form.
	/// </summary>
	public Task DeleteByFormAsync(Guid formId, CancellationToken cancellationToken = default)
		=> ExecuteAsync("DELETE FROM user_form_shortcut WHERE form_id = @formId", new { formId }, cancellationToken);
}
