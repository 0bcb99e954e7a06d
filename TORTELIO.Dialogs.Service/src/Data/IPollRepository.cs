/*
 * Declares storage for polls attached to messages: inserting a poll with its option texts, batch
 * reads of polls, options and votes keyed by message ids, setting a user's vote, and closing a
 * poll.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Data;

public interface IPollRepository
{
	/// <summary>
	/// Options are passed as plain strings alongside the poll row, so option rows are created from
	/// them.
	/// </summary>
	Task InsertPollAsync (PollRow poll, IReadOnlyList<string> options, CancellationToken cancellationToken);

	Task<IReadOnlyList<PollRow>> GetPollsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	Task<IReadOnlyList<PollOptionRow>> GetOptionsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	Task<IReadOnlyList<PollVoteRow>> GetVotesAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	/// <summary>
	/// A vote is a collection of option ids, so one call sets a user's whole choice for the poll's
	/// message.
	/// </summary>
	Task SetVoteAsync (long messageId, long userId, IReadOnlyCollection<long> optionIds, CancellationToken cancellationToken);

	Task CloseAsync (long messageId, CancellationToken cancellationToken);
}
