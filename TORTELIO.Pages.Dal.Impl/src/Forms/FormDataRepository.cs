/*
 * Reads and writes form submissions in the form_data table through parameterized SQL run by the
 * base class query helpers. Every read starts from the shared SelectData column list and adds its
 * own filter and ordering, while the existence checks, insert and delete use their own statements.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Forms
{

[EndPointGen.AsRepository (ContractAssembly = typeof (IFormDataRepository))]
public sealed class FormDataRepository: PagesRepositoryBase, IFormDataRepository
{
	/// <summary>
	/// The column template, with alias d, goes through Cols; each column is aliased to a
	/// FormDataEntity property name so the mapper can fill the entity, and each read appends its
	/// own WHERE after FROM form_data d.
	/// </summary>
	static readonly string SelectData = "SELECT " + Cols (
		@"{0}.id AS ""Id"", {0}.form_id AS ""FormId"", {0}.f_data AS ""Data"", {0}.submitted_at AS ""SubmittedAt"", {0}.session_id AS ""SessionId"", {0}.user_id AS ""UserId"", {0}.device_uid AS ""DeviceUid"", {0}.submit_reason AS ""SubmitReason""", "d") + " FROM form_data d";

	public FormDataRepository (PagesConnectionFactory connectionFactory) : base (connectionFactory)
	{
	}

	/// <summary>
	/// Oldest first; d.id breaks ties when two rows share a submitted_at, so the order stays the
	/// same across calls.
	/// </summary>
	public Task<IReadOnlyList<FormDataEntity>> GetByFormAsync (Guid formId, CancellationToken cancellationToken = default)
		=> QueryAsync<FormDataEntity> (
			SelectData + @" WHERE d.form_id = @formId ORDER BY d.submitted_at, d.id",
			new { formId },
			cancellationToken);

	/// <summary>
	/// In PostgreSQL a DESC sort puts NULLs first by default, so NULLS LAST moves rows without
	/// submitted_at to the end; d.id DESC orders ties.
	/// </summary>
	public Task<IReadOnlyList<FormDataEntity>> GetByFormNewestFirstAsync (Guid formId, CancellationToken cancellationToken = default)
		=> QueryAsync<FormDataEntity> (
			SelectData + @" WHERE d.form_id = @formId ORDER BY d.submitted_at DESC NULLS LAST, d.id DESC",
			new { formId },
			cancellationToken);

	/// <summary>
	/// The row must match both id and formId, so an id that belongs to another form gives the
	/// default result, the same as an unknown id.
	/// </summary>
	public Task<FormDataEntity> GetAsync (Guid id, Guid formId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<FormDataEntity> (
			SelectData + " WHERE d.id = @id AND d.form_id = @formId",
			new { id, formId },
			cancellationToken);

	/// <summary>
	/// EXISTS stops at the first matching row and yields false when the form has no submission from
	/// this user.
	/// </summary>
	public Task<bool> ExistsByUserAsync (Guid formId, long userId, CancellationToken cancellationToken = default)
		=> ExecuteScalarAsync<bool> (
			@"SELECT EXISTS (SELECT 1 FROM form_data WHERE form_id = @formId AND user_id = @userId)",
			new { formId, userId },
			cancellationToken);

	public Task InsertAsync (FormDataEntity data, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (data);

		// The entity itself is the parameter object, so @Id, @FormId and the other placeholders
		// bind to its properties by name.
		return ExecuteAsync (
			@"INSERT INTO form_data (id, form_id, f_data, submitted_at, session_id, user_id, device_uid, submit_reason)
				VALUES (@Id, @FormId, @Data, @SubmittedAt, @SessionId, @UserId, @DeviceUid, @SubmitReason)",
			data,
			cancellationToken);
	}

	/// <summary>
	/// Matches on id alone, with no form_id condition, and raises nothing here when no row matches.
	/// </summary>
	public Task DeleteAsync (Guid id, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"DELETE FROM form_data WHERE id = @id", new { id }, cancellationToken);

	/// <summary>
	/// Same as ExistsByUserAsync, but it keys on the device string instead of the user id.
	/// </summary>
	public Task<bool> ExistsByDeviceAsync (Guid formId, string deviceUid, CancellationToken cancellationToken = default)
		=> ExecuteScalarAsync<bool> (
			@"SELECT EXISTS (SELECT 1 FROM form_data WHERE form_id = @formId AND device_uid = @deviceUid)",
			new { formId, deviceUid },
			cancellationToken);
}
}
