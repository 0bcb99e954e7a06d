/*
 * Serves a form to visitors by its public token. GetAsync reports the form's settings and attempt
 * status. StartAsync checks access and, for timed forms, stores a session with a deadline, and
 * AcceptsAnonymousUploadAsync tells whether a public form without login has an upload control.
 * Single-submission status comes from stored submissions and then sessions, matched by user id
 * when given, otherwise by device id.
 */
namespace TORTELIO.Pages.Service.Impl.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Json;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Service.Impl.Common;

public sealed partial class PublicFormService : IPublicFormService
{
    private readonly IFormRepository _forms;
    private readonly IFormDataRepository _data;
    private readonly IFormSessionRepository _sessions;
    private readonly Dal.IPagesUnitOfWork _unitOfWork;

    private const string Allowed = "ALLOWED";
    private const string AlreadyStarted = "ALREADY_STARTED";
    private const string AlreadySubmitted = "ALREADY_SUBMITTED";
    private const string SingleSubmissionConstraint = "uq_form_data_single_submission_user";
    private const int GraceSeconds = 3;

    public PublicFormService(IFormRepository forms, IFormDataRepository data, IFormSessionRepository sessions, Dal.IPagesUnitOfWork unitOfWork)
    {
        _forms = forms;
        _data = data;
        _sessions = sessions;
        _unitOfWork = unitOfWork;
    }

    public async Task<PublicFormDto> GetAsync(string? publicToken, long? userId, CancellationToken cancellationToken = default)
    {
        var form = await FindAsync(publicToken, "ERR201", cancellationToken).ConfigureAwait(false);
        if (form.IsPublic != true)
            throw new ApiOperationException(403, "Page not found or not public", "ERR101");

        // No device id is passed, so anonymous callers always see ALLOWED here; ALREADY_STARTED
        // also sets AlreadySubmitted to true.
        var status = await ResolveAttemptAsync(form, userId, null, cancellationToken).ConfigureAwait(false);
        return new PublicFormDto
        {
            UiConfig = form.UiConfig,
            TimeLimitEnabled = form.TimeLimitEnabled,
            TimeLimitSeconds = form.TimeLimitSeconds,
            AuthRequired = form.AuthRequired,
            SingleSubmissionOnly = form.SingleSubmissionOnly,
            AlreadySubmitted = status != Allowed,
            AttemptStatus = status,
            Lang = string.IsNullOrWhiteSpace(form.PublicLang) ? "ru" : form.PublicLang,
        };
    }

    public async Task<FormStartDto> StartAsync(string? publicToken, long? userId, string? deviceUid, CancellationToken cancellationToken = default)
    {
        var form = await FindAsync(publicToken, "ERR404", cancellationToken).ConfigureAwait(false);
        // Access is checked before attempt status, so a private form or a missing login fails with
        // 403 or 401 before any lookup of earlier attempts.
        AssertCanSubmit(form, userId);
        var status = await ResolveAttemptAsync(form, userId, deviceUid, cancellationToken).ConfigureAwait(false);
        if (status == AlreadySubmitted)
            throw Conflict("Already submitted");
        if (status == AlreadyStarted)
            throw Conflict("Already started");
        // Untimed forms create no session and return no session id or deadline.
        if (!IsTimed(form))
            return new FormStartDto { AuthRequired = form.AuthRequired, SingleSubmissionOnly = form.SingleSubmissionOnly, AlreadySubmitted = false };

        // TimeLimitSeconds is non-null here because IsTimed required it above zero; 600 seconds
        // from 10:00:00 gives a 10:10:00 deadline.
        var now = DateTime.Now;
        var session = new FormSessionEntity
        {
            Id = Guid.NewGuid(),
            FormId = form.Id,
            UserId = userId,
            DeviceUid = deviceUid,
            StartedAt = now,
            Deadline = now.AddSeconds(form.TimeLimitSeconds!.Value),
        };
        // Once stored, this session makes a later StartAsync by the same user or device on a
        // single-submission form fail with Already started.
        await _sessions.InsertAsync(session, cancellationToken).ConfigureAwait(false);
        return new FormStartDto
        {
            SessionId = session.Id,
            Deadline = session.Deadline,
            TimeLimitSeconds = form.TimeLimitSeconds,
            AuthRequired = form.AuthRequired,
            SingleSubmissionOnly = form.SingleSubmissionOnly,
            AlreadySubmitted = false,
        };
    }

    public async Task<bool> AcceptsAnonymousUploadAsync(string? publicToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(publicToken))
            return false;
        var form = await _forms.GetByPublicTokenAsync(publicToken, cancellationToken).ConfigureAwait(false);
        // Forms that need login, are not public or count as deleted never accept anonymous
        // uploads.
        if (form is null || form.IsPublic != true || form.AuthRequired || FormMapper.IsDeleted(form))
            return false;

        return HasUploadControl(form.UiConfig) || HasUploadControl(form.EditorConfig);
    }

    /// <summary>
    /// Looks for a steps array whose step objects hold a controls array containing a controlType of
    /// exactly "upload", case-sensitive; other shapes are skipped, and unparsable JSON counts as no
    /// upload.
    /// </summary>
    private static bool HasUploadControl(string? config)
    {
        try
        {
            var json = PagesJson.Parse(config);
            if (json is not JObject root || root["steps"] is not JArray steps)
                return false;
            return steps.OfType<JObject>().Any(step => step["controls"] is JArray controls && controls.OfType<JObject>().Any(control =>
                string.Equals(control["controlType"]?.ToString(), "upload", StringComparison.Ordinal)));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task<FormEntity> FindAsync(string? publicToken, string notFoundCode, CancellationToken cancellationToken)
    {
        // A blank token skips the repository; both that and an unknown token give 404 with the
        // caller's code, ERR201 or ERR404.
        var form = string.IsNullOrWhiteSpace(publicToken)
            ? null
            : await _forms.GetByPublicTokenAsync(publicToken, cancellationToken).ConfigureAwait(false);
        return form ?? throw new ApiOperationException(404, "Form not found", notFoundCode);
    }

    private async Task<string> ResolveAttemptAsync(FormEntity form, long? userId, string? deviceUid, CancellationToken cancellationToken)
    {
        // A stored submission wins over an open session, and sessions only count for timed forms;
        // a logged-in user is matched by id alone, ignoring the device, and an anonymous caller
        // without a device id is always allowed.
        if (!form.SingleSubmissionOnly)
            return Allowed;
        if (userId is { } id)
        {
            if (await _data.ExistsByUserAsync(form.Id, id, cancellationToken).ConfigureAwait(false))
                return AlreadySubmitted;
            return IsTimed(form) && await _sessions.ExistsByUserAsync(form.Id, id, cancellationToken).ConfigureAwait(false) ? AlreadyStarted : Allowed;
        }
        if (string.IsNullOrWhiteSpace(deviceUid))
            return Allowed;
        if (await _data.ExistsByDeviceAsync(form.Id, deviceUid, cancellationToken).ConfigureAwait(false))
            return AlreadySubmitted;
        return IsTimed(form) && await _sessions.ExistsByDeviceAsync(form.Id, deviceUid, cancellationToken).ConfigureAwait(false) ? AlreadyStarted : Allowed;
    }

    private async Task<FormSessionEntity> GetOwnedSessionAsync(Guid formId, Guid sessionId, long? userId, string? deviceUid, CancellationToken cancellationToken)
    {
        // For a user the session is fetched by id and form, then its owner compared: absent gives
        // 404, foreign gives 403; for a device the filter goes into the query, so absent and
        // foreign both give 403.
        if (userId is { } id)
        {
            var session = await _sessions.GetAsync(sessionId, formId, null, cancellationToken).ConfigureAwait(false)
                ?? throw new ApiOperationException(404, "Form not found", "ERR404");
            if (session.UserId != userId)
                throw new ApiOperationException(403, "Session doesn't belong to user", "ERR403");
            return session;
        }
        if (string.IsNullOrWhiteSpace(deviceUid))
            throw new ApiOperationException(403, "Missing deviceUid", "ERR403");
        return await _sessions.GetAsync(sessionId, formId, deviceUid, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(403, "Session doesn't belong to device", "ERR403");
    }

    private static void AssertCanSubmit(FormEntity form, long? userId)
    {
        if (form.IsPublic != true)
            throw new ApiOperationException(403, "Form isn't public", "ERR403");
        if (form.AuthRequired && userId is null)
            throw new ApiOperationException(401, "Authentication required", "ERR_AUTH_REQUIRED");
    }

    /// <summary>
    /// A null TimeLimitSeconds compares false with zero, so a form with the limit enabled but no
    /// seconds counts as untimed.
    /// </summary>
    private static bool IsTimed(FormEntity form) => form.TimeLimitEnabled && form.TimeLimitSeconds > 0;

    private static Guid ParseSessionId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new ApiOperationException(400, "Missing sessionId for timed form", "ERR_TIME_LIMIT");
        // Blank and malformed ids both give 400 with ERR_TIME_LIMIT; malformed text is echoed in
        // the message.
        return Guid.TryParse(raw, out var id)
            ? id
            : throw new ApiOperationException(400, $"Invalid UUID string: {raw}", "ERR_TIME_LIMIT");
    }

    /// <summary>
    /// Null or a JSON null becomes "[]"; a string token goes through CleanJsonText, and any other
    /// token is cleaned on a deep copy, so the caller's token is not the one passed to Clean.
    /// </summary>
    private static string Payload(JToken? data)
    {
        if (data is null || data.Type == JTokenType.Null)
            return "[]";
        if (data.Type == JTokenType.String)
            return UnsafeLinks.CleanJsonText(data.Value<string>());

        var cloned = data.DeepClone();
        UnsafeLinks.Clean(cloned);
        return JacksonCompatibleWriter.Write(cloned, false);
    }

    /// <summary>
    /// All single-submission refusals share 409 and ERR_SINGLE_SUBMISSION, differing only in
    /// message.
    /// </summary>
    private static ApiOperationException Conflict(string message) =>
        new(409, message, "ERR_SINGLE_SUBMISSION");
}
