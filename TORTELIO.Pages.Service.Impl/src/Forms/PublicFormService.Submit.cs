/*
 * Records one answer to a public form. The form is found by its public token, AssertCanSubmit
 * checks the caller, and a caller already counted as having answered gets a conflict. Timed forms
 * also need the caller's own uncompleted session. The answer row, the form's submit counter and
 * the session's completion are written in one transaction. A unique violation of
 * SingleSubmissionConstraint is reported as the same conflict, which also catches two submissions
 * that both pass the earlier check.
 */
namespace TORTELIO.Pages.Service.Impl.Forms;

using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms.Models;

public sealed partial class PublicFormService
{
    public async Task SubmitAsync(string? publicToken, FormSubmitRequest request, long? userId, string? deviceUid, CancellationToken cancellationToken = default)
    {
        var form = await FindAsync(publicToken, "ERR404", cancellationToken).ConfigureAwait(false);
        AssertCanSubmit(form, userId);
        if (await ResolveAttemptAsync(form, userId, deviceUid, cancellationToken).ConfigureAwait(false) == AlreadySubmitted)
            throw Conflict("Already submitted");

        // Timed forms need the caller's own open session; answers are taken up to GraceSeconds
        // after its deadline.
        var now = DateTime.Now;
        FormSessionEntity? session = null;
        if (IsTimed(form))
        {
            session = await GetOwnedSessionAsync(form.Id, ParseSessionId(request?.SessionId), userId, deviceUid, cancellationToken).ConfigureAwait(false);
            if (session.CompletedAt is not null)
                throw Conflict("Already submitted");
            // With GraceSeconds of 30 and a deadline of 12:00:00, a submission at 12:00:20 is
            // taken and one at 12:00:31 is rejected.
            if (now > session.Deadline.AddSeconds(GraceSeconds))
                throw new ApiOperationException(400, "Time limit exceeded", "ERR_TIME_LIMIT");
        }

        // Everything from the insert to CommitAsync runs in this transaction, and an exception
        // anywhere in between leaves it uncommitted.
        await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // SubmitReason is TIMEOUT for an answer taken inside the grace period after the
            // deadline, and MANUAL before the deadline or for an untimed form.
            await _data.InsertAsync(new FormDataEntity
            {
                Id = Guid.NewGuid(),
                FormId = form.Id,
                Data = Payload(request?.Data),
                SubmittedAt = now,
                SessionId = session?.Id,
                UserId = userId,
                DeviceUid = deviceUid,
                SubmitReason = session is not null && now > session.Deadline ? "TIMEOUT" : "MANUAL",
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (PagesConstraintViolationException ex) when (ex.IsUniqueViolation && ex.ConstraintName == SingleSubmissionConstraint)
        {
            throw Conflict("Already submitted");
        }
        // The counter and the session change only after the insert succeeded, so a rejected
        // duplicate never raises the count.
        await _forms.IncrementSubmitCountAsync(form.Id, cancellationToken).ConfigureAwait(false);
        if (session is not null)
            await _sessions.MarkCompletedAsync(session.Id, now, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
