using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Forms;

/// <summary>
/// Per-viewer role card per Form. The primary <c>tb_pages.form_owner_id</c> is excluded from
/// this table.
/// </summary>
public interface IUserFormRoleRepository
{
    /// <summary>
    /// Role cards exclude the primary form owner, so that owner has no card here and callers must
    /// check form_owner_id separately.
    /// </summary>
    Task<UserFormRoleEntity> GetAsync (long userId, Guid formId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserFormRoleEntity>> GetByFormAsync (Guid formId, CancellationToken cancellationToken = default);

    /// <summary>Upserts a role card for the viewer.</summary>
    Task<string /* resulting role */> UpsertAsync (long userId, Guid formId, string role, DateTime createdAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes one viewer's card; the owner's access does not live in this table and is unaffected.
    /// </summary>
    Task DeleteAsync (long userId, Guid formId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clears every viewer card of the form at once, as when the form itself goes away.
    /// </summary>
    Task DeleteByFormAsync (Guid formId, CancellationToken cancellationToken = default);
}
