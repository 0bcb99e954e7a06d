/*
 * Declares a form's lifecycle for an acting user: creation, reads, editor and UI config access,
 * updates, deletion to trash or for good, restore, trash listing, and making a form public with a
 * link.
 */
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms;

public interface IFormService
{
    Task<FormDto> CreateAsync(CreateFormRequest request, long userId, CancellationToken cancellationToken = default);

    Task<FormDto> GetAsync(Guid formId, long actorId, CancellationToken cancellationToken = default);

    Task<string> GetEditorConfigAsync(Guid formId, long actorId, CancellationToken cancellationToken = default);

    Task<string> GetUiConfigAsync(Guid formId, long actorId, CancellationToken cancellationToken = default);

    Task UpdateEditorConfigAsync(
        Guid formId,
        string editorConfig,
        long actorId,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        Guid formId,
        UpdateFormRequest request,
        long actorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// permanently selects between outright deletion and moving to trash; the FormDeleteOutcome
    /// tells the caller which happened, including a form that was already in the trash.
    /// </summary>
    Task<FormDeleteOutcome> DeleteAsync(
        Guid formId,
        bool permanently,
        long actorId,
        CancellationToken cancellationToken = default);

    Task RestoreAsync(Guid formId, long actorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Trash listing returns a loose string-to-object map rather than a typed DTO, paged by offset
    /// and limit and filtered by query.
    /// </summary>
    Task<IReadOnlyDictionary<string, object>> GetTrashAsync(
        Guid workspaceId,
        int offset,
        int limit,
        string query,
        long actorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The language comes as a callback, so the caller's lookup runs only if the implementation
    /// invokes it.
    /// </summary>
    Task SetPublicAsync(
        Guid formId,
        bool isPublic,
        long actorId,
        Func<Task<string>> resolveLanguage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns both the public token and the public URL of the form.
    /// </summary>
    Task<PublicFormLink> GetPublicLinkAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default);
}
