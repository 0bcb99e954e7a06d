/*
 * Declares the public side of a form, addressed by its public token: reading it, starting a
 * session, submitting answers and checking whether anonymous uploads are accepted.
 */
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms;

public interface IPublicFormService
{
    Task<PublicFormDto> GetAsync(
        string publicToken,
        long? userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// userId is nullable, and deviceUid is passed beside it here and in SubmitAsync.
    /// </summary>
    Task<FormStartDto> StartAsync(
        string publicToken,
        long? userId,
        string deviceUid,
        CancellationToken cancellationToken = default);

    Task SubmitAsync(
        string publicToken,
        FormSubmitRequest request,
        long? userId,
        string deviceUid,
        CancellationToken cancellationToken = default);

    Task<bool> AcceptsAnonymousUploadAsync(string publicToken, CancellationToken cancellationToken = default);
}
