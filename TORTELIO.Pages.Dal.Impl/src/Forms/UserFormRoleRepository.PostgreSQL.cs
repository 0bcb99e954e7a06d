/*
 * Manages per-form user roles in user_form_role, whose ON CONFLICT target requires (user_id,
 * form_id) to be unique, so each user holds at most one role per form. Roles are read singly or
 * per form, set through an upsert that reports the previous role, and removed singly or for a
 * whole form.
 */
using Dapper;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class UserFormRoleRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IUserFormRoleRepository
{
	/// <summary>
	/// Null when the user has no role on the form.
	/// </summary>
	public Task<UserFormRoleEntity?> GetAsync(long userId, Guid formId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<UserFormRoleEntity>(
			"SELECT " + Cols(
				"{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.form_id AS \"FormId\", {0}.role AS \"Role\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"", "r") + " FROM user_form_role r WHERE r.user_id = @userId AND r.form_id = @formId",
			new { userId, formId },
			cancellationToken);

	/// <summary>
	/// Oldest grant first, with id breaking ties between equal timestamps.
	/// </summary>
	public Task<IReadOnlyList<UserFormRoleEntity>> GetByFormAsync(Guid formId, CancellationToken cancellationToken = default)
		=> QueryAsync<UserFormRoleEntity>(
			"SELECT " + Cols(
				"{0}.id AS \"Id\", {0}.user_id AS \"UserId\", {0}.form_id AS \"FormId\", {0}.role AS \"Role\", {0}.created_by AS \"CreatedBy\", {0}.created_at AS \"CreatedAt\"", "r") + " FROM user_form_role r WHERE r.form_id = @formId ORDER BY r.created_at, r.id",
			new { formId },
			cancellationToken);

	// The upsert and the previous-role read happen in one statement. All CTEs share one
	// snapshot, so the captured value is the role this row held before this statement
	// (NULL when the row is new).
	public Task<string?> UpsertAsync(long userId, Guid formId, string role, DateTime createdAt, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<string>(
			"""
			WITH old AS (
					SELECT role FROM user_form_role WHERE user_id = @userId AND form_id = @formId
				), up AS (
					INSERT INTO user_form_role (id, user_id, form_id, role, created_at)
					VALUES (@id, @userId, @formId, @role, @createdAt)
					ON CONFLICT (user_id, form_id) DO UPDATE SET role = EXCLUDED.role
				)
				SELECT role FROM old
			""",
			new { id = Guid.NewGuid(), userId, formId, role, createdAt },
			cancellationToken);

	/// <summary>
	/// Removes the user's role on this form, if any.
	/// </summary>
	public Task DeleteAsync(long userId, Guid formId, CancellationToken cancellationToken = default)
		=> ExecuteAsync("DELETE FROM user_form_role WHERE user_id = @userId AND form_id = @formId", new { userId, formId }, cancellationToken);

	/// <summary>
	/// Removes every user's role on the form and does nothing when there are none.
	/// </summary>
	public Task DeleteByFormAsync(Guid formId, CancellationToken cancellationToken = default)
		=> ExecuteAsync("DELETE FROM user_form_role WHERE form_id = @formId", new { formId }, cancellationToken);
}
