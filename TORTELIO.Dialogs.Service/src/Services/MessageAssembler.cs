/*
 * Turns stored message rows into response DTOs, resolving each row's related data in batches.
 * BuildAsync gathers the page's message ids and makes one repository call for each kind of related
 * data: attachments, reactions, pins, reply targets, mentions, poll parts and calls. It indexes
 * each result by message id, then maps the rows in their input order. The static helpers
 * BuildPoll, ToCallInfo, Preview and AsUtc shape single pieces and need no instance. The only
 * instance state is the two repositories, set once in the constructor.
 */
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Assembles full message responses: attachments, reactions, calls.
/// </summary>
public sealed class MessageAssembler: IMessageAssembler
{
    private readonly IDialogsRepository _repository;
    private readonly IPollRepository _polls;

    public MessageAssembler (IDialogsRepository repository, IPollRepository polls)
    {
        _repository = repository ?? throw new ArgumentNullException (nameof (repository));
        _polls = polls ?? throw new ArgumentNullException (nameof (polls));
    }

    /// <summary>
    /// Votes are read several times, so they are materialized once, and null is treated as no
    /// votes. TotalVoters counts distinct users, not votes. For example, votes (u1,a), (u1,b) and
    /// (u2,a) give 2 voters, 2 votes on a and 1 on b. The lookup indexer returns an empty sequence
    /// for an option nobody chose. Anonymous polls keep their counts but hide VoterIds. MyOptionIds
    /// is null without a viewer and an empty list if the viewer has not voted.
    /// </summary>
    public static PollDto BuildPoll (PollRow poll, IEnumerable<PollOptionRow> options, IEnumerable<PollVoteRow> votes, long? viewerId)
    {
        ArgumentNullException.ThrowIfNull (poll);
        var votesList = (votes ?? Enumerable.Empty<PollVoteRow> ()).ToList ();
        var byOption = votesList.ToLookup (v => v.OptionId, v => v.UserId);
        return new PollDto {
            Question = poll.Question,
            IsMultiple = poll.IsMultiple,
            IsAnonymous = poll.IsAnonymous,
            IsClosed = poll.IsClosed,
            TotalVoters = votesList.Select (v => v.UserId).Distinct ().Count (),
            Options = (options ?? Enumerable.Empty<PollOptionRow> ()).Select (o => new PollOptionDto {
                Id = o.Id,
                Text = o.Text,
                Votes = byOption [o.Id].Count (),
                VoterIds = poll.IsAnonymous ? new List<long> () : byOption [o.Id].ToList ()
            }).ToList (),
            MyOptionIds = viewerId is { } v2
                ? votesList.Where (v => v.UserId == v2).Select (v => v.OptionId).ToList ()
                : null
        };
    }

    /// <summary>Trimmed plain-text preview of a (possibly long) message body.</summary>
    public static string Preview (string? text, int length)
    {
        // Null becomes an empty string, and text no longer than the limit is returned unchanged.
        if (string.IsNullOrEmpty (text) || text.Length <= length) return text ?? string.Empty;
        // Trailing whitespace is trimmed before the ellipsis. With length 6, "hello world" gives
        // "hello…", which is shorter than length plus one.
        return text [..length].TrimEnd () + "…";
    }

    /// <summary>Builds DTOs for the given rows (any statuses), preserving order.</summary>
    public Task<List<MessageDto>> BuildAsync (IReadOnlyList<MessageRow> rows, CancellationToken cancellationToken)
        => BuildAsync (rows, null, cancellationToken);

    /// <summary>Builds DTOs with polls resolved for <paramref name="viewerId"/> (null: anonymous).</summary>
    public async Task<List<MessageDto>> BuildAsync (IReadOnlyList<MessageRow> rows, long? viewerId, CancellationToken cancellationToken)
    {
        // Returning early avoids every repository call for an empty page.
        if (rows == null || rows.Count == 0) return new List<MessageDto> ();

        var ids = rows.Select (r => r.Id).ToList ();
        // Attachments are requested only for rows flagged HasAttachments. Other rows find nothing
        // in the lookup and get an empty list.
        var attachmentIds = rows.Where (r => r.HasAttachments).Select (r => r.Id).ToList ();

        // Lookups return empty sequences for missing ids, so later indexing by row id never fails
        // on rows with no related data.
        var attachments = (await _repository.GetAttachmentsAsync (attachmentIds, cancellationToken).ConfigureAwait (false)).ToLookup (a => a.MessageId);
        var reactions = (await _repository.GetReactionsAsync (ids, cancellationToken).ConfigureAwait (false)).ToLookup (r => r.MessageId);
        var pinned = new HashSet<long> (await _repository.GetPinnedAmongAsync (ids, cancellationToken).ConfigureAwait (false));

        // Reply targets may lie outside this page, so they are fetched by id. Duplicates are
        // removed first.
        var replyIds = rows.Where (r => r.ReplyToId.HasValue).Select (r => r.ReplyToId!.Value).Distinct ().ToList ();
        // A reply target that is not returned leaves that message without a ReplyTo preview.
        var replies = (await _repository.GetMessagesByIdsAsync (replyIds, cancellationToken).ConfigureAwait (false)).ToDictionary (r => r.Id);

        var mentions = (await _repository.GetMentionsAsync (ids, cancellationToken).ConfigureAwait (false)).ToLookup (m => m.MessageId, m => m.UserId);

        // polls (message kind 2)
        var pollIds = rows.Where (r => r.Kind == (short) MessageKind.Poll).Select (r => r.Id).ToList ();
        // Keyed by message id, so each poll message resolves to a single poll row.
        var polls = (await _polls.GetPollsAsync (pollIds, cancellationToken).ConfigureAwait (false)).ToDictionary (p => p.MessageId);
        var pollOptions = (await _polls.GetOptionsAsync (pollIds, cancellationToken).ConfigureAwait (false)).ToLookup (o => o.MessageId);
        var pollVotes = (await _polls.GetVotesAsync (pollIds, cancellationToken).ConfigureAwait (false)).ToLookup (v => v.MessageId);

        var callIds = rows.Where (r => r.Kind == (short) MessageKind.Call).Select (r => r.Id).ToList ();
        var calls = (await _repository.GetCallsAsync (callIds, cancellationToken).ConfigureAwait (false)).ToDictionary (c => c.MessageId);
        // Captured once, so every call in the batch is judged against the same instant.
        var now = DateTime.UtcNow;

        var result = rows.Select (row =>
            {
                var dto = Map (row, attachments [row.Id], reactions [row.Id], pinned.Contains (row.Id), replies);
                if (calls.TryGetValue (row.Id, out var call))
                    dto.Call = ToCallInfo (call, now);
                dto.MentionIds = mentions [row.Id].ToList ();
                // Deleted poll messages get no poll, in line with their text being blanked.
                if (polls.TryGetValue (row.Id, out var poll) && !dto.IsDeleted)
                    dto.Poll = BuildPoll (poll, pollOptions [row.Id], pollVotes [row.Id], viewerId);
                return dto;
            }).ToList ();

        return result;
    }

    /// <summary>How long it takes for an unanswered call to be considered missed.</summary>
    public static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds (60);

    /// <summary>Resolves the stored call state, effective at <paramref name="now"/>.</summary>
    public static CallInfoDto ToCallInfo (CallRow call, DateTime now)
    {
        ArgumentNullException.ThrowIfNull (call);

        // The stored numeric status is cast directly to the enum.
        var status = (CallStatus) call.Status;
        // A call still ringing more than RingTimeout after creation is reported as Missed, but the
        // stored row is not changed. For example, a call created 90 seconds ago becomes Missed,
        // while one created exactly 60 seconds ago stays Ringing.
        if (status == CallStatus.Ringing && now - call.CreatedAt > RingTimeout)
            status = CallStatus.Missed;

        int? duration = null;
        // Duration is set only for Ended calls that have both timestamps. A negative span is
        // clamped to 0, and the cast truncates, so 61.9 seconds becomes 61.
        if (status == CallStatus.Ended && call.AnsweredAt.HasValue && call.EndedAt.HasValue)
            duration = (int) Math.Max (0, (call.EndedAt.Value - call.AnsweredAt.Value).TotalSeconds);

        return new CallInfoDto {
            Status = status,
            IsVideo = call.IsVideo,
            CallerId = call.CallerId,
            AnsweredAt = AsUtc (call.AnsweredAt),
            EndedAt = AsUtc (call.EndedAt),
            DurationSeconds = duration
        };
    }

    private static MessageDto Map (MessageRow row, IEnumerable<AttachmentRow> attachments, IEnumerable<ReactionRow> reactions, bool isPinned, IReadOnlyDictionary<long, MessageRow> replies)
    {
        // Deletion blanks the text, but attachments and reactions are still mapped.
        var isDeleted = row.DeletedAt.HasValue;

        var dto = new MessageDto {
            Id = row.Id,
            ChatId = row.ChatId,
            AuthorId = row.AuthorId,
            Kind = (MessageKind) row.Kind,
            Text = isDeleted ? string.Empty : row.Text,
            ThreadRootId = row.ThreadRootId,
            ThreadReplyCount = row.ThreadReplyCount,
            LastThreadReplyAt = AsUtc (row.LastThreadReplyAt),
            IsPinned = isPinned,
            CreatedAt = AsUtc (row.CreatedAt),
            EditedAt = AsUtc (row.EditedAt),
            IsDeleted = isDeleted,
            ForwardedFromAuthorId = row.ForwardedFromAuthorId,
            BotName = row.BotName,
            Attachments = attachments.Select (AttachmentDto.From).ToList (),
            Reactions = reactions
                .GroupBy (r => r.Emoji)
                .Select (g => new ReactionDto {
                    Emoji = g.Key,
                    UserIds = g.Select (r => r.UserId).ToList ()
                }).ToList ()
        };

        // Reply previews are cut to ReplyPreviewLength characters through Preview, and a deleted
        // target shows empty text.
        if (row.ReplyToId.HasValue && replies.TryGetValue (row.ReplyToId.Value, out var reply))
            dto.ReplyTo = new ReplyPreviewDto {
                Id = reply.Id,
                AuthorId = reply.AuthorId,
                Text = reply.DeletedAt.HasValue ? string.Empty : Preview (reply.Text, ReplyPreviewLength),
                IsDeleted = reply.DeletedAt.HasValue
            };

        return dto;
    }

    private const int ReplyPreviewLength = 200;

    /// <summary>
    /// SpecifyKind relabels the value as UTC without converting it, so stored times are taken to
    /// already be UTC.
    /// </summary>
    private static DateTime AsUtc (DateTime value) => DateTime.SpecifyKind (value, DateTimeKind.Utc);

    private static DateTime? AsUtc (DateTime? value) => value is { } v ? AsUtc (v) : null;
}
