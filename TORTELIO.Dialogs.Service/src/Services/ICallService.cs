/*
 * Declares the call lifecycle for a DialogsUser: join a call in a chat, accept, decline or end it,
 * and page through call history.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface ICallService
{
    bool IsConfigured { get; }

    /// <summary>
    /// Joining is keyed by chat id, while accept, decline and end are keyed by call id.
    /// </summary>
    Task<CallConnectionDto> JoinAsync (DialogsUser user, long chatId, CallRequest request, CancellationToken cancellationToken);

    Task<CallConnectionDto> AcceptAsync (DialogsUser user, long callId, CancellationToken cancellationToken);

    Task DeclineAsync (DialogsUser user, long callId, CancellationToken cancellationToken);

    Task EndAsync (DialogsUser user, long callId, CancellationToken cancellationToken);

    /// <summary>
    /// beforeId is nullable, so a first page needs no cursor; limit sets the page size.
    /// </summary>
    Task<IReadOnlyList<CallHistoryItemDto>> GetHistoryAsync (DialogsUser user, long? beforeId, int limit, CancellationToken cancellationToken);
}
