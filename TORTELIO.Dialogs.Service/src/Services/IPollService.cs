/*
 * Declares poll messages. Creation returns the MessageDto that holds the poll, while get, vote and
 * close go by message id and return a PollDto, and every result may be null.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IPollService
{
    Task<MessageDto?> CreateAsync (DialogsUser user, long chatId, CreatePollRequest request, CancellationToken cancellationToken);

    Task<PollDto?> GetAsync (DialogsUser user, long messageId, CancellationToken cancellationToken);

    Task<PollDto?> VoteAsync (DialogsUser user, long messageId, VoteRequest request, CancellationToken cancellationToken);

    Task<PollDto?> CloseAsync (DialogsUser user, long messageId, CancellationToken cancellationToken);
}
