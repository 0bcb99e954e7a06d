/*
 * Creates, reads, votes on and closes polls whose question is stored as a chat message of kind
 * poll, while the options and votes live in the poll repository keyed by that message id. Each
 * public path checks chat membership first, so a non-member gets the same NotFound as for a
 * missing chat. Calls that change data publish message.created or message.updated for the affected
 * message. Poll results are rebuilt by BuildAsync from freshly loaded options and votes, not taken
 * from the request.
 */
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Опросы. Сущность отдельная от сообщения, но живёт внутри него: вопрос — сообщение
/// с kind=poll. Варианты и голоса — таблицы, чтобы обновлять счёт без правки сообщения.
/// </summary>
public sealed class PollService: IPollService
{
    /// <summary>
    /// Limits apply after trimming: a question of 1 to 300 characters, and 2 to 10 distinct options
    /// of at most 100 characters each.
    /// </summary>
    const int MaxQuestionLength = 300;
    const int MaxOptionLength = 100;
    const int MinOptions = 2;
    const int MaxOptions = 10;

    readonly IDialogsRepository _repository;
    readonly IPollRepository _polls;
    readonly IMessageAssembler _assembler;
    readonly IDialogEventPublisher _events;

    public PollService (
        IDialogsRepository repository,
        IPollRepository polls,
        IMessageAssembler assembler,
        IDialogEventPublisher events)
    {
        _repository = repository ?? throw new ArgumentNullException (nameof (repository));
        _polls = polls ?? throw new ArgumentNullException (nameof (polls));
        _assembler = assembler ?? throw new ArgumentNullException (nameof (assembler));
        _events = events ?? throw new ArgumentNullException (nameof (events));
    }

    /// <summary>Очистить варианты: подрезанные, пустые и дубликаты убираются, ограничения проверяются.</summary>
    public static List<string> NormalizeOptions (IEnumerable<string>? options)
    {
        // Nulls and empty or whitespace-only entries drop out after Trim, and duplicates are
        // compared case-insensitively, keeping the first spelling; for example [" Да ", "да", "",
        // null, "Нет"] becomes ["Да", "Нет"].
        var clean = (options ?? [])
            .Select (o => o?.Trim ())
            .Where (o => !string.IsNullOrEmpty (o))
            .Distinct (StringComparer.OrdinalIgnoreCase)!
            .ToList ();
        // The count is checked on the cleaned list, so blanks or duplicates cannot make up the
        // minimum of two; a null input becomes an empty list and fails here.
        if (clean.Count < MinOptions || clean.Count > MaxOptions)
            throw DialogsException.BadRequest ($"Вариантов ответа должно быть от {MinOptions} до {MaxOptions}");
        if (clean.Any (o => o.Length > MaxOptionLength))
            throw DialogsException.BadRequest ($"Вариант ответа длиннее {MaxOptionLength} символов");
        return clean;
    }

    public async Task<MessageDto> CreateAsync (
        DialogsUser user, long chatId, CreatePollRequest request, CancellationToken cancellationToken)
    {
        if (user == null) throw new ArgumentNullException (nameof (user));
        if (request == null) throw new ArgumentNullException (nameof (request));

        // Membership is checked before the chat is read, so a non-member gets NotFound before any
        // channel rule applies.
        await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
        var chat = await _repository.GetChatAsync (chatId, cancellationToken).ConfigureAwait (false);
        var member = await _repository.GetMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
        // In a channel only members with role Admin or higher may post a top-level poll; a reply
        // in a thread is allowed to any member, and a missing member row counts as role 0.
        if (chat?.Type == (short) ChatType.Channel && !request.ThreadRootId.HasValue && (member?.Role ?? 0) < (short) MemberRole.Admin)
            throw DialogsException.Forbidden ("В канале пишут только администраторы");

        // The question and options are validated before anything is inserted, so a rejected
        // request leaves no message or poll rows behind.
        var question = request.Question?.Trim ();
        if (string.IsNullOrEmpty (question) || question.Length > MaxQuestionLength)
            throw DialogsException.BadRequest ($"Вопрос — от 1 до {MaxQuestionLength} символов");
        var options = NormalizeOptions (request.Options);

        if (request.ThreadRootId.HasValue) {
            var root = (await _repository.GetMessagesByIdsAsync (
                    [request.ThreadRootId.Value], cancellationToken).ConfigureAwait (false))
                .FirstOrDefault ();
            // The thread root must exist, belong to this chat and not itself be a reply, so a poll
            // can only answer a top-level message.
            if (root is null || root.ChatId != chatId || root.ThreadRootId.HasValue)
                throw DialogsException.BadRequest ("Тред не найден");
        }

        // The message is inserted first because its generated id becomes the poll's MessageId.
        var row = await _repository.InsertMessageAsync (
            new NewMessage {
                ChatId = chatId,
                AuthorId = user.Id,
                Kind = MessageKinds.Poll,
                Text = question,
                ThreadRootId = request.ThreadRootId,
            },
            cancellationToken).ConfigureAwait (false);

        // The options are stored as the normalized list: request order, trimmed, with duplicates
        // removed.
        await _polls.InsertPollAsync (new PollRow {
            MessageId = row.Id,
            ChatId = chatId,
            Question = question,
            IsMultiple = request.IsMultiple,
            IsAnonymous = request.IsAnonymous,
        }, options, cancellationToken).ConfigureAwait (false);

        await PublishAsync ("message.created", chatId, row.Id, user.Id, cancellationToken).ConfigureAwait (false);
        // A poll posted in a thread also raises message.updated for the root message, after the
        // created event.
        if (row.ThreadRootId.HasValue)
            await PublishAsync ("message.updated", chatId, row.ThreadRootId.Value, user.Id, cancellationToken)
                .ConfigureAwait (false);

        // The assembler works on a batch; with one row, its first element is the new poll message
        // as seen by its author.
        var list = await _assembler.BuildAsync (new[] { row }, user.Id, cancellationToken)
            .ConfigureAwait (false);
        return list[0];
    }

    public async Task<PollDto> GetAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        // RequirePollAsync rejects a null user and checks membership, so user is non-null by the
        // time user.Id is read here.
        var (poll, _) = await RequirePollAsync (user, messageId, cancellationToken).ConfigureAwait (false);
        return await BuildAsync (poll, user.Id, cancellationToken).ConfigureAwait (false);
    }

    public async Task<PollDto> VoteAsync (
        DialogsUser user, long messageId, VoteRequest request, CancellationToken cancellationToken)
    {
        var (poll, _) = await RequirePollAsync (user, messageId, cancellationToken).ConfigureAwait (false);
        // A closed poll rejects every vote, including an empty choice.
        if (poll.IsClosed) throw DialogsException.BadRequest ("Голосование завершено");

        var options = await _polls.GetOptionsAsync ([messageId], cancellationToken).ConfigureAwait (false);
        var valid = options.Select (o => o.Id).ToHashSet ();
        // A null request or null OptionIds becomes an empty choice, and repeated ids collapse, so
        // [5, 5] counts as one option and passes a single-choice poll; an empty list passes every
        // check and goes to SetVoteAsync as is.
        var chosen = (request?.OptionIds ?? []).Distinct ().ToList ();
        // Only ids of this poll's own options are accepted; an id from another poll is rejected.
        if (chosen.Any (id => !valid.Contains (id)))
            throw DialogsException.BadRequest ("Нет такого варианта ответа");
        if (!poll.IsMultiple && chosen.Count > 1)
            throw DialogsException.BadRequest ("В опросе можно выбрать один вариант");

        await _polls.SetVoteAsync (messageId, user.Id, chosen, cancellationToken).ConfigureAwait (false);
        await PublishAsync ("message.updated", poll.ChatId, messageId, user.Id, cancellationToken)
            .ConfigureAwait (false);
        // BuildAsync reloads the votes after the write, so the returned counts include this vote.
        return await BuildAsync (poll, user.Id, cancellationToken).ConfigureAwait (false);
    }

    public async Task<PollDto> CloseAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        var (poll, message) = await RequirePollAsync (user, messageId, cancellationToken).ConfigureAwait (false);
        // The author may always close the poll; anyone else needs role Admin or higher in a shared
        // chat type, and a missing chat or member row gives Forbidden.
        if (message.AuthorId != user.Id) {
            // Закрывать чужой опрос может администратор общего чата
            var chat = await _repository.GetChatAsync (poll.ChatId, cancellationToken).ConfigureAwait (false);
            var member = await _repository.GetMemberAsync (poll.ChatId, user.Id, cancellationToken)
                .ConfigureAwait (false);
            if (chat is not { Type: var type } || !ChatTypes.IsShared (type) || member is null || member.Role < (short) MemberRole.Admin)
                throw DialogsException.Forbidden ("Завершить опрос может автор или администратор");
        }

        // Closing is idempotent: an already closed poll skips the write and the event but still
        // returns its current state.
        if (!poll.IsClosed) {
            await _polls.CloseAsync (messageId, cancellationToken).ConfigureAwait (false);
            // The loaded row is updated in place so the returned DTO shows the poll as closed
            // without reading it again.
            poll.IsClosed = true;
            await PublishAsync ("message.updated", poll.ChatId, messageId, user.Id, cancellationToken)
                .ConfigureAwait (false);
        }
        return await BuildAsync (poll, user.Id, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>
    /// Loads the options and votes of this one poll and lets the static MessageAssembler.BuildPoll
    /// compute the DTO for viewerId.
    /// </summary>
    async Task<PollDto> BuildAsync (PollRow poll, long viewerId, CancellationToken cancellationToken)
    {
        long[] ids = [poll.MessageId];
        var options = await _polls.GetOptionsAsync (ids, cancellationToken).ConfigureAwait (false);
        var votes = await _polls.GetVotesAsync (ids, cancellationToken).ConfigureAwait (false);
        return MessageAssembler.BuildPoll (poll, options, votes, viewerId);
    }

    async Task<(PollRow Poll, MessageRow Message)> RequirePollAsync (
        DialogsUser user, long messageId, CancellationToken cancellationToken)
    {
        if (user == null) throw new ArgumentNullException (nameof (user));
        var messages = await _repository.GetMessagesByIdsAsync ([messageId], cancellationToken)
            .ConfigureAwait (false);
        var message = messages.FirstOrDefault ();
        var polls = await _polls.GetPollsAsync ([messageId], cancellationToken).ConfigureAwait (false);
        var poll = polls.FirstOrDefault ();
        // A missing message, a missing poll row and a deleted message all give the same NotFound;
        // membership is checked only after the poll is found.
        if (message is null || poll is null || message.DeletedAt is not null)
            throw DialogsException.NotFound ("Опрос не найден");
        await RequireMemberAsync (message.ChatId, user.Id, cancellationToken).ConfigureAwait (false);
        return (poll, message);
    }

    /// <summary>
    /// A missing member row is reported as NotFound for the chat, not as Forbidden.
    /// </summary>
    async Task RequireMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        var member = await _repository.GetMemberAsync (chatId, userId, cancellationToken)
            .ConfigureAwait (false);
        if (member is null)
            throw DialogsException.NotFound ("Чат не найден");
    }

    /// <summary>
    /// Each event carries the acting user and the affected message id; for a poll this is the
    /// poll's own id.
    /// </summary>
    Task PublishAsync (string type, long chatId, long messageId, long actorId, CancellationToken cancellationToken) =>
        _events.PublishAsync (new DialogEvent {
            Type = type,
            ChatId = chatId,
            MessageId = messageId,
            ActorId = actorId,
        }, cancellationToken);
}
