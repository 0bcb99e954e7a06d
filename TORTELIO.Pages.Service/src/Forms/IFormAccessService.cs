/*
 * Declares how a user's effective access to a form is found, where the user id may be null, and
 * yes-or-no checks for viewing, reading answers, editing and managing.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Forms;

public interface IFormAccessService
{
    /// <summary>
    /// Takes a loaded entity instead of an id; includePublicFallback defaults to true and the
    /// result can be null.
    /// </summary>
    Task<FormAccess?> GetEffectiveAccessAsync(
        FormEntity form,
        long? userId,
        bool includePublicFallback = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This id overload has no includePublicFallback parameter.
    /// </summary>
    Task<FormAccess?> GetEffectiveAccessAsync(
        Guid formId,
        long? userId,
        CancellationToken cancellationToken = default);

    Task<bool> CanViewAsync(Guid formId, long? userId, CancellationToken cancellationToken = default);

    Task<bool> CanReadAnswersAsync(Guid formId, long? userId, CancellationToken cancellationToken = default);

    Task<bool> CanEditAsync(Guid formId, long? userId, CancellationToken cancellationToken = default);

    Task<bool> CanManageAsync(Guid formId, long? userId, CancellationToken cancellationToken = default);
}
