/*
 * Records timed fill-in sessions in form_sessions, each carrying a form, a user, a device uid and
 * start, deadline and completion times. It also answers whether a user or a device already has a
 * session on a form.
 */
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class FormSessionRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IFormSessionRepository
{
	/// <summary>
	/// True for any session of this form and user, whether completed or not.
	/// </summary>
	public Task<bool> ExistsByUserAsync(Guid formId, long userId, CancellationToken cancellationToken = default)
		=> ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM form_sessions WHERE form_id = @formId AND user_id = @userId)", new { formId, userId }, cancellationToken);

	/// <summary>
	/// A null deviceUid skips the device check; otherwise the session must belong to that device.
	/// formId must match too, so a session id paired with the wrong form returns null.
	/// </summary>
	public Task<FormSessionEntity?> GetAsync(Guid id, Guid formId, string deviceUid, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<FormSessionEntity>("SELECT " +
			Cols("{0}.id AS \"Id\", {0}.form_id AS \"FormId\", {0}.user_id AS \"UserId\", {0}.device_uid AS \"DeviceUid\", {0}.started_at AS \"StartedAt\", {0}.deadline AS \"Deadline\", {0}.completed_at AS \"CompletedAt\"", "s") +
			" FROM form_sessions s\n\t\t\t\tWHERE s.id = @id AND s.form_id = @formId AND (@deviceUid::text IS NULL OR s.device_uid = @deviceUid::text)",
			new { id, formId, deviceUid }, cancellationToken);

	public Task InsertAsync(FormSessionEntity session, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(session);
		const string sql = "INSERT INTO form_sessions (id, form_id, user_id, device_uid, started_at, deadline, completed_at)\n\t\t\t\tVALUES (@Id, @FormId, @UserId, @DeviceUid, @StartedAt, @Deadline, @CompletedAt)";
		return ExecuteAsync(sql, session, cancellationToken);
	}

	/// <summary>
	/// completed_at IS NULL makes this a no-op after the first completion, so the first completion
	/// time stands.
	/// </summary>
	public Task MarkCompletedAsync(Guid id, DateTime completedAt, CancellationToken cancellationToken = default)
		=> ExecuteAsync("UPDATE form_sessions SET completed_at = @completedAt WHERE id = @id AND completed_at IS NULL",
			new { id, completedAt }, cancellationToken);

	/// <summary>
	/// Unlike GetAsync, deviceUid is compared directly, so a null deviceUid matches no session and
	/// the result is false.
	/// </summary>
	public Task<bool> ExistsByDeviceAsync(Guid formId, string deviceUid, CancellationToken cancellationToken = default)
		=> ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM form_sessions WHERE form_id = @formId AND device_uid = @deviceUid)", new { formId, deviceUid }, cancellationToken);
}
