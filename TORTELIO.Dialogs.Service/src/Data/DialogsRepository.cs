using System.Data;
using System.Globalization;
using Dapper;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Data;

/// <summary>
/// Raw data-access layer for dialogs – Dapper queries over the connection provider;
/// all SQL lives here.
/// </summary>
public sealed class DialogsRepository: IDialogsRepository
{
    private readonly IConnectionProvider _connectionProvider;

    ///<summary>Maximum number of links inspected by the summary.</summary>
    public const int LinksCountLimit = 1000;

    private const string MessageColumns = "m.\"Id\", m.\"ChatId\", m.\"AuthorId\", m.\"Kind\", m.\"Text\", m.\"ReplyToId\",\n" +
        "\t\t\tm.\"ThreadRootId\", m.\"ThreadReplyCount\", m.\"LastThreadReplyAt\", m.\"HasAttachments\", m.\"CreatedAt\",\n" +
        "\t\t\tm.\"EditedAt\", m.\"DeletedAt\", m.\"ForwardedFromAuthorId\", m.\"ForwardedFromChatId\", m.\"BotName\"";

    //unread counters exclude thread-replies, deleted messages and the user's own messages
    private const string UnreadFilter = "x.\"ChatId\" = c.\"Id\" AND x.\"Id\" > mb.\"LastReadMessageId\"\n" +
        "\t\t\tAND x.\"ThreadRootId\" IS NULL AND x.\"DeletedAt\" IS NULL AND x.\"AuthorId\" <> mb.\"UserId\"";

    /// <summary>
    /// The others' markers take the highest read and delivery marker among the other members, and
    /// are 0 when the user is alone. The unread and mention counts are both measured from this
    /// member's read marker.
    /// </summary>
    private const string ChatListSelect = "SELECT c.\"Id\", c.\"Type\", c.\"Title\", c.\"Description\", c.\"OwnerId\",\n" +
        "\t\t\t\tc.\"CreatedAt\", c.\"LastMessageId\", c.\"LastMessageAt\", mb.\"Role\", mb.\"LastReadMessageId\",\n" +
        "\t\t\t\tmb.\"IsMuted\", mb.\"IsPinned\", mb.\"DraftText\", mb.\"DraftUpdatedAt\",\n" +
        "\t\t\t\tmb.\"IsArchived\", mb.\"IsMarkedUnread\", mb.\"ClearedBeforeId\", mb.\"MutedUntil\", c.\"IsForum\",\n" +
        "\t\t\t\t(SELECT count(*) FROM public.\"DialogMessages\" x WHERE " + UnreadFilter +
        ")::int AS \"UnreadCount\",\n" +
        "\t\t\t\tCOALESCE((SELECT max(o.\"LastReadMessageId\") FROM public.\"DialogMembers\" o\n" +
        "\t\t\t\t\tWHERE o.\"ChatId\" = c.\"Id\" AND o.\"UserId\" <> mb.\"UserId\"), 0) AS \"OthersLastReadMessageId\",\n" +
        "\t\t\t\tCOALESCE((SELECT max(o.\"LastDeliveredMessageId\") FROM public.\"DialogMembers\" o\n" +
        "\t\t\t\t\tWHERE o.\"ChatId\" = c.\"Id\" AND o.\"UserId\" <> mb.\"UserId\"), 0) AS \"OthersLastDeliveredMessageId\",\n" +
        "\t\t\t\t(SELECT count(*) FROM public.\"DialogMentions\" mn\n" +
        "\t\t\t\t\tWHERE mn.\"UserId\" = mb.\"UserId\" AND mn.\"ChatId\" = c.\"Id\" AND mn.\"MessageId\" > mb.\"LastReadMessageId\")::int AS \"UnreadMentions\"\n" +
        "\t\t\tFROM public.\"DialogMembers\" mb\n" +
        "\t\t\tJOIN public.\"DialogChats\" c ON c.\"Id\" = mb.\"ChatId\" AND NOT c.\"IsDeleted\"";

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogsRepository"/> class.
    /// </summary>
    /// <param name="connectionProvider">Provider of the storage connection.</param>
    public DialogsRepository(IConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider
            ?? throw new ArgumentNullException(nameof(connectionProvider));
    }

    /// <summary>Gets the chats of user with the last-message context and the unread counter.</summary>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="limit">Maximum number of chats.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The chat list.</returns>
    public async Task<IReadOnlyList<ChatListRow>> GetUserChatsAsync (
        long userId, int limit, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Pinned chats come first, then chats ordered by latest activity. A chat with no messages
        // sorts by its creation time.
        var rows = await connection.QueryAsync<ChatListRow>(new CommandDefinition(ChatListSelect +
            "\n\t\t\tWHERE mb.\"UserId\" = @UserId" +
            "\n\t\t\tORDER BY mb.\"IsPinned\" DESC, COALESCE(c.\"LastMessageAt\", c.\"CreatedAt\") DESC" +
            "\n\t\t\tLIMIT @Limit", new { UserId = userId, Limit = limit }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Gets a single chat of user with the last-message context and the unread counter.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The chat; <c>null</c> when missing or the user is not a member.</returns>
    public async Task<ChatListRow> GetUserChatAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QuerySingleOrDefaultAsync<ChatListRow>(new CommandDefinition(ChatListSelect +
            "\n\t\t\tWHERE mb.\"UserId\" = @UserId AND mb.\"ChatId\" = @ChatId",
            new { ChatId = chatId, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets a chat by identifier.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The chat; <c>null</c> when missing.</returns>
    public async Task<ChatRow> GetChatAsync (long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QuerySingleOrDefaultAsync<ChatRow> (new CommandDefinition (
            "SELECT * FROM public.\"DialogChats\" WHERE \"Id\" = @ChatId AND NOT \"IsDeleted\"",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets a direct chat by its key.</summary>
    /// <param name="customerId">Customer identifier.</param>
    /// <param name="directKey">Canonical key of the direct chat.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The chat; <c>null</c> when missing.</returns>
    public async Task<ChatRow> FindDirectChatAsync (int customerId, string directKey, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QuerySingleOrDefaultAsync<ChatRow>(new CommandDefinition(
            "SELECT * FROM public.\"DialogChats\"\n\t\t\t\tWHERE \"CustomerId\" = @CustomerId AND \"DirectKey\" = @DirectKey AND NOT \"IsDeleted\"",
            new { CustomerId = customerId, DirectKey = directKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets the membership of a user.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The membership; <c>null</c> when not a member.</returns>
    public async Task<MemberRow> GetMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Membership of a chat flagged as deleted is reported as no membership.
        return await connection.QuerySingleOrDefaultAsync<MemberRow>(new CommandDefinition(
            "SELECT mb.* FROM public.\"DialogMembers\" mb\n\t\t\t\tJOIN public.\"DialogChats\" c ON c.\"Id\" = mb.\"ChatId\" AND NOT c.\"IsDeleted\"\n\t\t\t\tWHERE mb.\"ChatId\" = @ChatId AND mb.\"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets the (ChatId, UserId) pairs of the members in the given chats—for presence fan-out.</summary>
    /// <param name="chatIds">Chat identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The members.</returns>
    public async Task<IReadOnlyList<ChatMemberRef>> GetMemberIdsAsync (
        IReadOnlyCollection<long> chatIds, CancellationToken cancellationToken)
    {
        // An empty or null list returns at once without opening a connection.
        if (chatIds is null || chatIds.Count == 0)
        {
            return Array.Empty<ChatMemberRef>();
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<ChatMemberRef>(new CommandDefinition(
            "SELECT \"ChatId\", \"UserId\" FROM public.\"DialogMembers\" WHERE \"ChatId\" = ANY(@ChatIds)",
            new { ChatIds = chatIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Gets the members of a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The members.</returns>
    public async Task<IReadOnlyList<MemberRow>> GetMembersAsync (long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Role descending puts the owner (role 2) first, then members in order of joining.
        var rows = await connection.QueryAsync<MemberRow>(new CommandDefinition(
            "SELECT * FROM public.\"DialogMembers\" WHERE \"ChatId\" = @ChatId ORDER BY \"Role\" DESC, \"JoinedAt\"",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Creates a chat and its initial members.</summary>
    /// <param name="chat">Chat data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The identifier of the created chat.</returns>
    public async Task<long> CreateChatAsync (NewChat chat, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (chat);
        await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
        await using var transaction = await connection.BeginTransactionAsync (cancellationToken).ConfigureAwait (false);

        // Dapper binds the NewChat properties by name to the @ parameters.
        var chatId = await connection.ExecuteScalarAsync<long>(new CommandDefinition (
            "INSERT INTO public.\"DialogChats\"\n\t\t\t\t(\"CustomerId\", \"Type\", \"Title\", \"Description\", \"OwnerId\", \"DirectKey\")\n\t\t\t\tVALUES (@CustomerId, @Type, @Title, @Description, @OwnerId, @DirectKey)\n\t\t\t\tRETURNING \"Id\"",
            chat, transaction, cancellationToken: cancellationToken)).ConfigureAwait (false);

        // The owner is always included once even when absent from or repeated in MemberIds. The
        // owner gets role 2 and everyone else role 0.
        var userIds = chat.MemberIds.Append (chat.OwnerId).Distinct().ToArray();
        await connection.ExecuteAsync(new CommandDefinition (
            "INSERT INTO public.\"DialogMembers\" (\"ChatId\", \"UserId\", \"Role\")\n\t\t\t\tSELECT @ChatId, u, CASE WHEN u = @OwnerId THEN 2 ELSE 0 END FROM unnest(@UserIds) AS u\n\t\t\t\tON CONFLICT DO NOTHING",
            new { ChatId = chatId, OwnerId = chat.OwnerId, UserIds = userIds }, transaction, cancellationToken: cancellationToken)).ConfigureAwait (false);

        // If anything before this throws, the transaction is disposed uncommitted and rolls back,
        // so no chat is left without members.
        await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
        return chatId;
    }

    /// <summary>Switches the forum mode of a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="isForum">Whether the chat is a forum.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task SetForumAsync (long chatId, bool isForum, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("UPDATE public.\"DialogChats\" SET \"IsForum\" = @IsForum, \"UpdatedAt\" = timezone('utc', now()) WHERE \"Id\" = @ChatId",
            new { ChatId = chatId, IsForum = isForum }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Updates the title and the description of a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="title">New title.</param>
    /// <param name="description">New description.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task UpdateChatAsync (long chatId, string title, string description, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("UPDATE public.\"DialogChats\"\n\t\t\t\tSET \"Title\" = @Title, \"Description\" = @Description, \"UpdatedAt\" = timezone('utc', now())\n\t\t\t\tWHERE \"Id\" = @ChatId",
            new { ChatId = chatId, Title = title, Description = description }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Deletes a chat together with its members.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task DeleteChatAsync (long chatId, CancellationToken cancellationToken)
    {
        // The chat row is only flagged as deleted and its messages stay. Members and pins are
        // removed outright, so the chat drops out of every member's list and lookup.
        await ExecuteAsync ("UPDATE public.\"DialogChats\" SET \"IsDeleted\" = true, \"UpdatedAt\" = timezone('utc', now())\n\t\t\t\tWHERE \"Id\" = @ChatId;\n\t\t\t\tDELETE FROM public.\"DialogMembers\" WHERE \"ChatId\" = @ChatId;\n\t\t\t\tDELETE FROM public.\"DialogPins\" WHERE \"ChatId\" = @ChatId;",
            new { ChatId = chatId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Adds members to a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userIds">Users to add.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task AddMembersAsync (long chatId, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
    {
        // New members start with their read marker at the chat's last message, so earlier history
        // does not count as unread for them. If no chat has this id, the join yields no rows and
        // nothing is inserted. Users who are already members are skipped and keep their role and
        // markers.
        await ExecuteAsync ("INSERT INTO public.\"DialogMembers\" (\"ChatId\", \"UserId\", \"Role\", \"LastReadMessageId\")\n\t\t\t\tSELECT @ChatId, u, 0, COALESCE(c.\"LastMessageId\", 0)\n\t\t\t\tFROM unnest(@UserIds) AS u, public.\"DialogChats\" c\n\t\t\t\tWHERE c.\"Id\" = @ChatId\n\t\t\t\tON CONFLICT DO NOTHING",
            new { ChatId = chatId, UserIds = userIds.ToArray() }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Removes a member from a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">User to remove.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task RemoveMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("DELETE FROM public.\"DialogMembers\" WHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Changes the per-user role of a member.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">User to change.</param>
    /// <param name="role">New role.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task SetMemberRoleAsync (long chatId, long userId, short role, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("UPDATE public.\"DialogMembers\" SET \"Role\" = @Role WHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId, Role = role }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Updates the per-user chat settings—mute, pin, archive and the «mark unread». Only the fields
    /// set in the settings value are changed.</summary>
    /// <param name="settings">New settings.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task UpdateMemberSettingsAsync (MemberSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (settings);
        // A null field in the settings keeps the current value. MutedUntil uses a separate
        // SetMutedUntil flag because null is itself a value to store there (no expiry), which
        // COALESCE could not express.
        await ExecuteAsync ("UPDATE public.\"DialogMembers\"\n\t\t\t\tSET \"IsMuted\" = COALESCE(@IsMuted, \"IsMuted\"),\n\t\t\t\t\t\"MutedUntil\" = CASE WHEN @SetMutedUntil THEN @MutedUntil ELSE \"MutedUntil\" END,\n\t\t\t\t\t\"IsPinned\" = COALESCE(@IsPinned, \"IsPinned\"),\n\t\t\t\t\t\"IsArchived\" = COALESCE(@IsArchived, \"IsArchived\"),\n\t\t\t\t\t\"IsMarkedUnread\" = COALESCE(@IsMarkedUnread, \"IsMarkedUnread\")\n\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            settings, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Clears the message history of a chat for one user.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task ClearHistoryAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        // The clear boundary becomes the chat's current last message id, or 0 for a chat with no
        // messages. GREATEST keeps the read marker from moving backwards, so clearing also counts
        // everything up to the boundary as read.
        await ExecuteAsync ("UPDATE public.\"DialogMembers\" mb\n\t\t\t\tSET \"ClearedBeforeId\" = COALESCE(c.\"LastMessageId\", 0),\n\t\t\t\t\t\"LastReadMessageId\" = GREATEST(mb.\"LastReadMessageId\", COALESCE(c.\"LastMessageId\", 0)),\n\t\t\t\t\t\"IsMarkedUnread\" = false\n\t\t\t\tFROM public.\"DialogChats\" c\n\t\t\t\tWHERE c.\"Id\" = mb.\"ChatId\" AND mb.\"ChatId\" = @ChatId AND mb.\"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Advances the delivery marker of a user up to the specified message (forward only).</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="messageId">Last delivered message identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True when the marker was advanced; otherwise false.</returns>
    public async Task<bool> SetLastDeliveredAsync (long chatId, long userId, long messageId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The marker only moves forward, and only while the user's read marker is also below the
        // message. A message already read is never reported as newly delivered. The result is
        // false for a non-member as well as for a marker already at or past the message.
        var updated = await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE public.\"DialogMembers\" SET \"LastDeliveredMessageId\" = @MessageId\n\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId AND \"LastDeliveredMessageId\" < @MessageId\n\t\t\t\t\tAND \"LastReadMessageId\" < @MessageId",
            new { ChatId = chatId, UserId = userId, MessageId = messageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return updated > 0;
    }

    /// <summary>Gets the (MessageId, UserId) pairs of the asked messages—the users mentioned in them.</summary>
    /// <param name="messageIds">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The pairs.</returns>
    public async Task<IReadOnlyList<(long MessageId, long UserId)>> GetMentionsAsync (
        IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
    {
        if (messageIds is null || messageIds.Count == 0)
        {
            return Array.Empty<(long MessageId, long UserId)>();
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<(long MessageId, long UserId)>(new CommandDefinition(
            "SELECT \"MessageId\", \"UserId\" FROM public.\"DialogMentions\" WHERE \"MessageId\" = ANY(@Ids)",
            new { Ids = messageIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Saves (or clears, with a null text) the per-user unsent draft of a chat.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="text">Draft text; null clears it.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task SetDraftAsync (long chatId, long userId, string text, CancellationToken cancellationToken)
    {
        // Clearing the draft also clears its timestamp. Saving one stamps the current UTC time.
        await ExecuteAsync ("UPDATE public.\"DialogMembers\"\n\t\t\t\tSET \"DraftText\" = @Text, \"DraftUpdatedAt\" = CASE WHEN @Text IS NULL THEN NULL ELSE timezone('utc', now()) END\n\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId, Text = text }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Advances the read marker of a user.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="messageId">Last read message identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True when the marker was advanced; otherwise false.</returns>
    public async Task<bool> SetLastReadAsync (long chatId, long userId, long messageId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The row is also updated when the chat is marked unread and the id is not ahead. That
        // clears the flag without moving the marker backwards, and the call still returns true.
        var updated = await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE public.\"DialogMembers\"\n\t\t\t\tSET \"LastReadMessageId\" = GREATEST(\"LastReadMessageId\", @MessageId), \"IsMarkedUnread\" = false\n\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId AND (\"LastReadMessageId\" < @MessageId OR \"IsMarkedUnread\")",
            new { ChatId = chatId, UserId = userId, MessageId = messageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return updated > 0;
    }

    #region messages

    /// <summary>Gets messages ordered from oldest to newest.</summary>
    /// <param name="page">Query parameters.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The messages.</returns>
    public async Task<IReadOnlyList<MessageRow>> GetMessagesAsync (MessagePage page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (page);
        // A page holds either the replies of one thread or only top-level messages, never both.
        var condition = page.ThreadRootId.HasValue
            ? "m.\"ThreadRootId\" = @ThreadRootId"
            : "m.\"ThreadRootId\" IS NULL";
        // AfterId wins over BeforeId when both are set. Without either, the page is the newest
        // Limit messages. Descending order plus LIMIT is what makes BeforeId return the messages
        // nearest the boundary rather than the oldest ones.
        var order = page.AfterId.HasValue
            ? " AND m.\"Id\" > @AfterId ORDER BY m.\"Id\" ASC"
            : (page.BeforeId.HasValue ? " AND m.\"Id\" < @BeforeId" : string.Empty) + " ORDER BY m.\"Id\" DESC";
        // MinId is the lower bound for the page, so ids at or below it never appear whatever the
        // paging direction.
        var sql = $"SELECT {MessageColumns} FROM public.\"DialogMessages\" m\n" +
            $"\t\t\t\tWHERE m.\"ChatId\" = @ChatId AND m.\"Id\" > @MinId AND {condition}{order} LIMIT @Limit";

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<MessageRow>(new CommandDefinition(
            sql, page, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Rows come back newest-first for the latest page and for BeforeId pages, and oldest-first
        // for AfterId pages. They are re-sorted so callers always get ascending ids. For example,
        // BeforeId = 100 and Limit = 3 fetch 99, 98, 97, which are returned as 97, 98, 99.
        return rows.OrderBy (r => r.Id).ToList();
    }

    /// <summary>Gets messages by their identifiers.</summary>
    /// <param name="ids">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The messages.</returns>
    public async Task<IReadOnlyList<MessageRow>> GetMessagesByIdsAsync (IReadOnlyCollection<long> ids, CancellationToken cancellationToken)
    {
        if (ids is null || ids.Count == 0)
        {
            return Array.Empty<MessageRow>();
        }

        var sql = $"SELECT {MessageColumns} FROM public.\"DialogMessages\" m WHERE m.\"Id\" = ANY(@Ids)";
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<MessageRow>(new CommandDefinition (sql, new { Ids = ids.ToArray() }, cancellationToken: cancellationToken))
            .ConfigureAwait (false);
        return rows.ToList();
    }

    /// <summary>Inserts a message and updates the chat/thread/read-marker rows.</summary>
    /// <param name="message">Message data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The inserted message.</returns>
    public async Task<MessageRow> InsertMessageAsync (NewMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (message);
        var insert = "INSERT INTO public.\"DialogMessages\" AS m\n\t\t\t\t(\"ChatId\", \"AuthorId\", \"Kind\", \"Text\", \"ReplyToId\", \"ThreadRootId\", \"HasAttachments\",\n\t\t\t\t\t\"ForwardedFromAuthorId\", \"ForwardedFromChatId\", \"BotName\")\n\t\t\t\tVALUES (@ChatId, @AuthorId, @Kind, @Text, @ReplyToId, @ThreadRootId, @HasAttachments,\n\t\t\t\t\t@ForwardedFromAuthorId, @ForwardedFromChatId, @BotName)\n\t\t\t\tRETURNING m.\"Id\", m.\"ChatId\", m.\"AuthorId\", m.\"Kind\", m.\"Text\", m.\"ReplyToId\",\n\t\t\tm.\"ThreadRootId\", m.\"ThreadReplyCount\", m.\"LastThreadReplyAt\", m.\"HasAttachments\", m.\"CreatedAt\",\n\t\t\tm.\"EditedAt\", m.\"DeletedAt\", m.\"ForwardedFromAuthorId\", m.\"ForwardedFromChatId\", m.\"BotName\"";

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // A null text is stored as an empty string. HasAttachments is derived from the attachment
        // list rather than taken from the caller.
        var row = await connection.QuerySingleAsync<MessageRow>(new CommandDefinition(
            insert, new
            {
                message.ChatId, message.AuthorId, message.Kind, Text = message.Text ?? string.Empty,
                message.ReplyToId, message.ThreadRootId, HasAttachments = message.Attachments.Count > 0,
                message.ForwardedFromAuthorId, message.ForwardedFromChatId, message.BotName
            }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // thread reply moves the thread root, top-level message moves the chat
        var update = row.ThreadRootId.HasValue
            ? "UPDATE public.\"DialogMessages\"\n\t\t\t\tSET \"ThreadReplyCount\" = \"ThreadReplyCount\" + 1, \"LastThreadReplyAt\" = @CreatedAt\n\t\t\t\tWHERE \"Id\" = @ThreadRootId"
            : "UPDATE public.\"DialogChats\"\n\t\t\t\tSET \"LastMessageId\" = @Id, \"LastMessageAt\" = @CreatedAt, \"UpdatedAt\" = @CreatedAt\n\t\t\t\tWHERE \"Id\" = @ChatId;\n" +
            "\t\t\t\tUPDATE public.\"DialogMembers\" SET \"LastReadMessageId\" = @Id\n" +
            "\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"UserId\" = @AuthorId AND \"LastReadMessageId\" < @Id;\n" +
            // any activity un-archives the chat—but not while the user keeps it muted
            "\t\t\t\tUPDATE public.\"DialogMembers\" SET \"IsArchived\" = false\n" +
            "\t\t\t\tWHERE \"ChatId\" = @ChatId AND \"IsArchived\" AND NOT \"IsMuted\"\n" +
            "\t\t\t\t\tAND (\"MutedUntil\" IS NULL OR \"MutedUntil\" <= timezone('utc', now()));";
        // The inserted row itself is the parameter object, so Id, ChatId, AuthorId, ThreadRootId
        // and CreatedAt come from the database values just returned. For a top-level message, the
        // author's own read marker is moved up to it. Archived chats are restored only for members
        // whose mute has no future expiry.
        await connection.ExecuteAsync(new CommandDefinition(update, row, transaction, cancellationToken: cancellationToken))
            .ConfigureAwait (false);

        if (message.Attachments.Count > 0)
        {
            foreach (var attachment in message.Attachments)
            {
                // The caller's attachment objects are filled in with the new message and chat ids
                // before the insert.
                attachment.MessageId = row.Id;
                attachment.ChatId = row.ChatId;
            }

            // Given a list as parameters, Dapper runs the insert once per attachment inside the
            // same transaction.
            await connection.ExecuteAsync(new CommandDefinition (
                "INSERT INTO public.\"DialogAttachments\"\n\t\t\t\t(\"MessageId\", \"ChatId\", \"FileId\", \"Name\", \"Size\", \"MimeType\", \"Kind\", \"DurationMs\", \"Width\", \"Height\", \"Waveform\",\n\t\t\t\t\t\"DocumentId\", \"ReadUid\", \"EditUid\")\n\t\t\t\tVALUES (@MessageId, @ChatId, @FileId, @Name, @Size, @MimeType, @Kind, @DurationMs, @Width, @Height, @Waveform,\n\t\t\t\t\t@DocumentId, @ReadUid, @EditUid)",
                message.Attachments, transaction, cancellationToken: cancellationToken))
                .ConfigureAwait (false);
        }

        if (message.MentionIds.Count > 0)
        {
            // unnest in the select list gives one row per mentioned user. Repeated mentions of the
            // same user are ignored by ON CONFLICT.
            await connection.ExecuteAsync (new CommandDefinition (
                "INSERT INTO public.\"DialogMentions\" (\"MessageId\", \"ChatId\", \"UserId\")\n\t\t\t\tSELECT @MessageId, @ChatId, unnest(@UserIds) ON CONFLICT DO NOTHING",
                new { MessageId = row.Id, ChatId = row.ChatId, UserIds = message.MentionIds.ToArray() }, transaction, cancellationToken: cancellationToken))
                .ConfigureAwait (false);
        }

        // Message, counters, attachments and mentions become visible together. A failure in any
        // step leaves none of them.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return row;
    }

    /// <summary>Edits the text of a message.</summary>
    /// <param name="messageId">Message identifier.</param>
    /// <param name="text">New text.</param>
    /// <param name="editedAt">Edit time.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task UpdateMessageTextAsync (long messageId, string text, DateTime editedAt, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("UPDATE public.\"DialogMessages\" SET \"Text\" = @Text, \"EditedAt\" = @EditedAt\n\t\t\t\tWHERE \"Id\" = @MessageId AND \"DeletedAt\" IS NULL",
            new { MessageId = messageId, Text = text, EditedAt = editedAt }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Marks a message deleted and removes its attachments.</summary>
    /// <param name="message">Message being deleted.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task DeleteMessageAsync (MessageRow message, CancellationToken cancellationToken)
    {
        // The message row is kept with its text emptied and DeletedAt set, while its attachments,
        // reactions and pins are removed. When ThreadRootId is null, the final update matches no
        // row, and GREATEST keeps the thread counter at or above 0.
        ArgumentNullException.ThrowIfNull (message);

        // also removes the reactions and pins and decrements the thread reply counter
        await ExecuteAsync ("UPDATE public.\"DialogMessages\"\n\t\t\t\tSET \"Text\" = '', \"HasAttachments\" = false, \"DeletedAt\" = timezone('utc', now())\n\t\t\t\tWHERE \"Id\" = @Id AND \"DeletedAt\" IS NULL;\n\t\t\t\tDELETE FROM public.\"DialogAttachments\" WHERE \"MessageId\" = @Id;\n\t\t\t\tDELETE FROM public.\"DialogReactions\" WHERE \"MessageId\" = @Id;\n\t\t\t\tDELETE FROM public.\"DialogPins\" WHERE \"MessageId\" = @Id;\n" +
            "\t\t\t\tUPDATE public.\"DialogMessages\" SET \"ThreadReplyCount\" = GREATEST(\"ThreadReplyCount\" - 1, 0)\n" +
            "\t\t\t\tWHERE @ThreadRootId IS NOT NULL AND \"Id\" = @ThreadRootId;",
            new { message.Id, message.ThreadRootId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Gets the attachments of messages.</summary>
    /// <param name="messageIds">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The attachments.</returns>
    public async Task<IReadOnlyList<AttachmentRow>> GetAttachmentsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
    {
        if (messageIds is null || messageIds.Count == 0)
        {
            return Array.Empty<AttachmentRow>();
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<AttachmentRow>(new CommandDefinition(
            "SELECT \"MessageId\", \"ChatId\", \"FileId\", \"Name\", \"Size\", \"MimeType\",\n\t\t\t\t\"Kind\", \"DurationMs\", \"Width\", \"Height\", \"Waveform\", \"DocumentId\", \"ReadUid\", \"EditUid\"\n\t\t\t\tFROM public.\"DialogAttachments\" WHERE \"MessageId\" = ANY(@Ids) ORDER BY \"Id\"",
            new { Ids = messageIds.ToArray() }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Finds an attachment by file identifier if the user is a member of its chat.</summary>
    /// <param name="fileId">File identifier.</param>
    /// <param name="userId">Requesting user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The attachment; <c>null</c> when missing.</returns>
    public async Task<AttachmentRow> FindAccessibleAttachmentAsync (long fileId, long userId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Access requires membership of the attachment's chat. LIMIT 1 covers a file attached more
        // than once.
        return await connection.QuerySingleOrDefaultAsync<AttachmentRow>(new CommandDefinition(
            "SELECT a.\"MessageId\", a.\"ChatId\", a.\"FileId\", a.\"Name\", a.\"Size\", a.\"MimeType\",\n\t\t\t\ta.\"Kind\", a.\"DurationMs\", a.\"Width\", a.\"Height\", a.\"Waveform\", a.\"DocumentId\", a.\"ReadUid\", a.\"EditUid\"\n\t\t\t\tFROM public.\"DialogAttachments\" a\n\t\t\t\tJOIN public.\"DialogMembers\" mb ON mb.\"ChatId\" = a.\"ChatId\" AND mb.\"UserId\" = @UserId\n\t\t\t\tWHERE a.\"FileId\" = @FileId\n\t\t\t\tLIMIT 1",
            new { FileId = fileId, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets the attachments of a chat (connection sync job).</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The attachments.</returns>
    public async Task<IReadOnlyList<AttachmentRow>> GetChatAttachmentsAsync (long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<AttachmentRow>(new CommandDefinition(
            "SELECT \"MessageId\", \"ChatId\", \"FileId\", \"Name\", \"Size\", \"MimeType\",\n\t\t\t\t\"Kind\", \"DurationMs\", \"Width\", \"Height\", \"Waveform\", \"DocumentId\", \"ReadUid\", \"EditUid\"\n\t\t\t\tFROM public.\"DialogAttachments\" WHERE \"ChatId\" = @ChatId",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }
    #endregion

    #region reactions

    /// <summary>Gets reactions of messages.</summary>
    /// <param name="messageIds">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The reactions.</returns>
    public async Task<IReadOnlyList<ReactionRow>> GetReactionsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
    {
        if (messageIds is null || messageIds.Count == 0)
        {
            return Array.Empty<ReactionRow>();
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<ReactionRow>(new CommandDefinition(
            "SELECT \"MessageId\", \"UserId\", \"Emoji\" FROM public.\"DialogReactions\"\n\t\t\t\tWHERE \"MessageId\" = ANY(@Ids) ORDER BY \"CreatedAt\"",
            new { Ids = messageIds.ToArray() }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Adds a reaction.</summary>
    /// <param name="reaction">Reaction data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task AddReactionAsync (ReactionRow reaction, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("INSERT INTO public.\"DialogReactions\" (\"MessageId\", \"UserId\", \"Emoji\")\n\t\t\t\tVALUES (@MessageId, @UserId, @Emoji) ON CONFLICT DO NOTHING",
            reaction, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Removes a reaction.</summary>
    /// <param name="reaction">Reaction data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task RemoveReactionAsync (ReactionRow reaction, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("DELETE FROM public.\"DialogReactions\"\n\t\t\t\tWHERE \"MessageId\" = @MessageId AND \"UserId\" = @UserId AND \"Emoji\" = @Emoji",
            reaction, cancellationToken).ConfigureAwait (false);
    }
    #endregion

    #region pins

    /// <summary>Pins a message.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="messageId">Message identifier.</param>
    /// <param name="userId">User who pins.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task PinAsync (long chatId, long messageId, long userId, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("INSERT INTO public.\"DialogPins\" (\"ChatId\", \"MessageId\", \"PinnedBy\")\n\t\t\t\tVALUES (@ChatId, @MessageId, @UserId) ON CONFLICT DO NOTHING",
            new { ChatId = chatId, MessageId = messageId, UserId = userId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Removes a pin from a message.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="messageId">Message identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task UnpinAsync (long chatId, long messageId, CancellationToken cancellationToken)
    {
        await ExecuteAsync ("DELETE FROM public.\"DialogPins\" WHERE \"ChatId\" = @ChatId AND \"MessageId\" = @MessageId",
            new { ChatId = chatId, MessageId = messageId }, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Removes all chat pins.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Identifiers of the unpinned messages.</returns>
    public async Task<IReadOnlyList<long>> UnpinAllAsync (long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync (cancellationToken).ConfigureAwait(false);
        // RETURNING gives exactly the message ids whose pins were removed, so callers can announce
        // each unpin.
        var rows = await connection.QueryAsync<long> (new CommandDefinition (
            "DELETE FROM public.\"DialogPins\" WHERE \"ChatId\" = @ChatId RETURNING \"MessageId\"",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
        return rows.ToList();
    }

    /// <summary>Gets identifiers of the chat pins, newest first.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Message identifiers.</returns>
    public async Task<IReadOnlyList<long>> GetPinnedIdsAsync (long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync (cancellationToken).ConfigureAwait(false);
        // a pin left behind by a deleted message is not shown
        var rows = await connection.QueryAsync<long> (new CommandDefinition (
            "SELECT p.\"MessageId\" FROM public.\"DialogPins\" p\n" +
            "\t\t\t\tWHERE p.\"ChatId\" = @ChatId\n" +
            "\t\t\t\t\tAND NOT EXISTS (SELECT 1 FROM public.\"DialogMessages\" m WHERE m.\"Id\" = p.\"MessageId\" AND m.\"DeletedAt\" IS NOT NULL)\n" +
            "\t\t\t\tORDER BY p.\"PinnedAt\" DESC",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait (false);
        return rows.ToList();
    }

    /// <summary>Gets identifiers of the pinned messages out of the given ones.</summary>
    /// <param name="messageIds">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Message identifiers.</returns>
    public async Task<IReadOnlyList<long>> GetPinnedAmongAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
    {
        if (messageIds is null || messageIds.Count == 0)
        {
            return Array.Empty<long>();
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<long>(new CommandDefinition(
            "SELECT \"MessageId\" FROM public.\"DialogPins\" WHERE \"MessageId\" = ANY(@Ids)",
            new { Ids = messageIds.ToArray() }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }
    #endregion

    #region search

    /// <summary>Searches messages across the user's chats (FTS, fallback LIKE).</summary>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="query">Search query.</param>
    /// <param name="chatId">Chat to restrict to.</param>
    /// <param name="limit">Maximum number of results.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Matching messages and their chats' metadata.</returns>
    public async Task<IReadOnlyList<(MessageRow Message, SearchRow Chat)>> SearchAsync (
        long userId, string query, long? chatId, int limit, CancellationToken cancellationToken)
    {
        // One parameter object serves both search passes. Pattern is the query with LIKE wildcards
        // escaped, wrapped in % for a contains match; a null query becomes "%%".
        var parameters = new { UserId = userId, Query = query, Pattern = "%" + EscapeLike(query) + "%", ChatId = chatId, Limit = limit };

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Full-text search with the russian configuration runs first. The ILIKE pass runs only
        // when it finds nothing, for example on word fragments the parser does not match.
        var results = await QuerySearchAsync (
            connection, "to_tsvector('russian', m.\"Text\") @@ websearch_to_tsquery('russian', @Query)",
            chatId.HasValue, parameters, cancellationToken).ConfigureAwait (false);
        if (results.Count == 0)
        {
            results = await QuerySearchAsync (connection, "m.\"Text\" ILIKE @Pattern ESCAPE '\\'",
                chatId.HasValue, parameters, cancellationToken).ConfigureAwait(false);
        }

        return results;
    }

    /// <summary>
    /// The backslash must be escaped first. Otherwise the backslashes added for % and _ would be
    /// doubled. For example, 5%_a\b becomes 5\%\_a\\b.
    /// </summary>
    private static string EscapeLike (string value)
    {
        return (value ?? string.Empty)
            .Replace ("\\", "\\\\", StringComparison.Ordinal)
            .Replace ("%", "\\%", StringComparison.Ordinal)
            .Replace ("_", "\\_", StringComparison.Ordinal);
    }

    private static async Task<IReadOnlyList<(MessageRow Message, SearchRow Chat)>> QuerySearchAsync (
        Npgsql.NpgsqlConnection connection, string condition, bool inChat, object parameters, CancellationToken cancellationToken)
    {
        var chatFilter = inChat ? " AND m.\"ChatId\" = @ChatId" : string.Empty;
        // Columns up to ChatType map to MessageRow and the rest to SearchRow. Only chats the user
        // is still a member of are searched, and only messages above that member's clear boundary.
        var sql = $"SELECT {MessageColumns}, c.\"Type\" AS \"ChatType\", c.\"Title\" AS \"ChatTitle\"\n" +
            $"\t\t\t\tFROM public.\"DialogMessages\" m\n" +
            $"\t\t\t\tJOIN public.\"DialogMembers\" mb ON mb.\"ChatId\" = m.\"ChatId\" AND mb.\"UserId\" = @UserId\n" +
            $"\t\t\t\tJOIN public.\"DialogChats\" c ON c.\"Id\" = m.\"ChatId\" AND NOT c.\"IsDeleted\"\n" +
            $"\t\t\t\tWHERE m.\"DeletedAt\" IS NULL AND m.\"Id\" > mb.\"ClearedBeforeId\" AND {condition}{chatFilter}\n" +
            $"\t\t\t\tORDER BY m.\"Id\" DESC\n" +
            $"\t\t\t\tLIMIT @Limit";

        // splitOn must name the first SearchRow column. Changing the alias in the SQL without
        // changing it here breaks the mapping.
        var rows = await connection.QueryAsync<MessageRow, SearchRow, (MessageRow Message, SearchRow Chat)>(
            new CommandDefinition(sql, parameters, cancellationToken: cancellationToken),
            (message, chat) => (message, chat), splitOn: "ChatType").ConfigureAwait(false);
        return rows.ToList();
    }
    #endregion

    #region periodic jobs

    /// <summary>Gets the unread counters of all chats (connection sync job).</summary>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Unread counters.</returns>
    public async Task<IReadOnlyList<UnreadRow>> GetUnreadAsync (long userId, CancellationToken cancellationToken)
    {
        // unread counter excluding thread-replies and the last unread message
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Only chats with at least one unread message are returned. The inner lateral join picks
        // the newest message that passes the same unread filter. A chat counts as muted when muted
        // outright or while MutedUntil is still in the future.
        var rows = await connection.QueryAsync<UnreadRow>(new CommandDefinition(
            "SELECT c.\"Id\" AS \"ChatId\", c.\"Type\" AS \"ChatType\", c.\"Title\",\n" +
            "\t\t\t\t(mb.\"IsMuted\" OR COALESCE(mb.\"MutedUntil\" > timezone('utc', now()), false)) AS \"IsMuted\",\n" +
            "\t\t\t\t\tcnt.\"Count\", last.\"Id\" AS \"LastMessageId\", last.\"AuthorId\" AS \"LastAuthorId\",\n" +
            "\t\t\t\t\tleft(last.\"Text\", 200) AS \"LastText\",\n" +
            "\t\t\t\t\tEXISTS (SELECT 1 FROM public.\"DialogMentions\" mn\n" +
            "\t\t\t\t\t\tWHERE mn.\"UserId\" = mb.\"UserId\" AND mn.\"ChatId\" = c.\"Id\" AND mn.\"MessageId\" > mb.\"LastReadMessageId\") AS \"HasMention\"\n" +
            "\t\t\t\tFROM public.\"DialogMembers\" mb\n" +
            "\t\t\t\tJOIN public.\"DialogChats\" c ON c.\"Id\" = mb.\"ChatId\" AND NOT c.\"IsDeleted\"\n" +
            "\t\t\t\tCROSS JOIN LATERAL (SELECT count(*)::int AS \"Count\" FROM public.\"DialogMessages\" x WHERE " + UnreadFilter + ") cnt\n" +
            "\t\t\t\tJOIN LATERAL (SELECT x.\"Id\", x.\"AuthorId\", x.\"Text\" FROM public.\"DialogMessages\" x\n" +
            "\t\t\t\t\tWHERE " + UnreadFilter + " ORDER BY x.\"Id\" DESC LIMIT 1) last ON true\n" +
            "\t\t\t\tWHERE mb.\"UserId\" = @UserId AND cnt.\"Count\" > 0",
            new { UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Creates the partition of the messages table for a month if it is missing.</summary>
    /// <param name="month">Any date within the month.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task EnsureMessagePartitionAsync (DateTime month, CancellationToken cancellationToken)
    {
        // The start is the first day of the month at UTC whatever the Kind of the input. Month 12
        // of year Y gives the name DialogMessages_yYm12 and the range Y-12-01 up to (Y+1)-01-01.
        // The upper bound is exclusive, so consecutive months do not overlap.
        var start = new DateTime (month.Year, month.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var end = start.AddMonths(1);
        var name = string.Format (CultureInfo.InvariantCulture, "DialogMessages_y{0:D4}m{1:D2}", start.Year, start.Month);
        // Partition DDL cannot take bind parameters, so the values are formatted in with the
        // invariant culture. Only integers and dates go into the text.
        var sql = string.Format (CultureInfo.InvariantCulture, "CREATE TABLE IF NOT EXISTS public.\"{0}\" PARTITION OF public.\"DialogMessages\"\n\t\t\t\tFOR VALUES FROM ('{1:yyyy-MM-dd}') TO ('{2:yyyy-MM-dd}')",
            name, start, end);
        // IF NOT EXISTS lets the job run repeatedly for the same month.
        await ExecuteAsync (sql, null, cancellationToken).ConfigureAwait (false);
    }
    #endregion

    #region calls

    /// <summary>Inserts the call record of a call message.</summary>
    /// <param name="call">Call.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task InsertCallAsync (CallRow call, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (call);
        await ExecuteAsync ("INSERT INTO public.\"DialogCalls\" (\"MessageId\", \"ChatId\", \"CallerId\", \"Status\", \"IsVideo\")\n\t\t\t\tVALUES (@MessageId, @ChatId, @CallerId, @Status, @IsVideo)",
            call, cancellationToken).ConfigureAwait (false);
    }

    /// <summary>Gets the call records of call messages.</summary>
    /// <param name="messageIds">Message identifiers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Call states.</returns>
    public async Task<IReadOnlyList<CallRow>> GetCallsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken)
    {
        if (messageIds is null || messageIds.Count == 0)
        {
            return Array.Empty<CallRow>();
        }

        await using var connection = await OpenAsync (cancellationToken).ConfigureAwait (false);
        var rows = await connection.QueryAsync<CallRow>(new CommandDefinition(
            "SELECT \"MessageId\", \"ChatId\", \"CallerId\", \"Status\", \"IsVideo\", \"CreatedAt\", \"AnsweredAt\", \"EndedAt\"\n\t\t\t\tFROM public.\"DialogCalls\" WHERE \"MessageId\" = ANY(@Ids)",
            new { Ids = messageIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait (false);
        return rows.ToList();
    }

    /// <summary>Changes the state of a call atomically; returns <c>null</c> when already off the asked states.</summary>
    /// <param name="transition">State change.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Updated call state.</returns>
    public async Task<CallRow> TransitionCallAsync (CallTransition transition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (transition);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // This is a compare-and-set. The row changes only while its status is one of From, so of
        // two racing transitions at most one gets a row back and the other gets null. Null
        // timestamps keep the stored values.
        return await connection.QuerySingleOrDefaultAsync<CallRow>(new CommandDefinition(
            "UPDATE public.\"DialogCalls\"\n\t\t\t\tSET \"Status\" = @To,\n\t\t\t\t\t\"AnsweredAt\" = COALESCE(@AnsweredAt, \"AnsweredAt\"),\n\t\t\t\t\t\"EndedAt\" = COALESCE(@EndedAt, \"EndedAt\")\n\t\t\t\tWHERE \"MessageId\" = @MessageId AND \"Status\" = ANY(@From)\n\t\t\t\tRETURNING \"MessageId\", \"ChatId\", \"CallerId\", \"Status\", \"IsVideo\", \"CreatedAt\", \"AnsweredAt\", \"EndedAt\"",
            new { transition.MessageId, transition.To, From = transition.From.ToArray(), transition.AnsweredAt, transition.EndedAt },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets the call history visible to a user, newest first.</summary>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="page">Page parameters.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Call records.</returns>
    public async Task<IReadOnlyList<CallRow>> GetUserCallsAsync (long userId, MediaPage page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (page);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The history covers calls in every chat the user is currently a member of. BeforeId pages
        // backwards by call message id.
        var rows = await connection.QueryAsync<CallRow>(new CommandDefinition(
            "SELECT c.\"MessageId\", c.\"ChatId\", c.\"CallerId\", c.\"Status\", c.\"IsVideo\", c.\"CreatedAt\",\n" +
            "\t\t\t\t\tc.\"AnsweredAt\", c.\"EndedAt\"\n" +
            "\t\t\t\tFROM public.\"DialogMembers\" mb\n" +
            "\t\t\t\tJOIN public.\"DialogCalls\" c ON c.\"ChatId\" = mb.\"ChatId\"\n" +
            "\t\t\t\tWHERE mb.\"UserId\" = @UserId AND (@BeforeId IS NULL OR c.\"MessageId\" < @BeforeId)\n" +
            "\t\t\t\tORDER BY c.\"MessageId\" DESC\n" +
            "\t\t\t\tLIMIT @Limit",
            new { UserId = userId, page.BeforeId, page.Limit }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }
    #endregion

    #region media library and folders

    /// <summary>Gets the chat-media summary-counts.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="minId">Chat clear boundary.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Photo, file, voice and link counters.</returns>
    public async Task<MediaSummaryRow> GetMediaSummaryAsync (long chatId, long minId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Kind 0 attachments split into photos (image MIME type) and files (anything else,
        // including no MIME type), and every Kind above 0 counts as voice. The link count stops at
        // LinksCountLimit, so it never exceeds 1000. Only content above the clear boundary is
        // counted.
        return await connection.QuerySingleAsync<MediaSummaryRow>(new CommandDefinition(
            "SELECT\n" +
            "\t\t\t\t\tcount(*) FILTER (WHERE a.\"Kind\" = 0 AND a.\"MimeType\" LIKE 'image/%')::int AS \"Photos\",\n" +
            "\t\t\t\t\tcount(*) FILTER (WHERE a.\"Kind\" = 0 AND (a.\"MimeType\" IS NULL OR a.\"MimeType\" NOT LIKE 'image/%'))::int AS \"Files\",\n" +
            "\t\t\t\t\tcount(*) FILTER (WHERE a.\"Kind\" > 0)::int AS \"Voice\",\n" +
            "\t\t\t\t\t(SELECT count(*) FROM (\n" +
            "\t\t\t\t\t\tSELECT 1 FROM public.\"DialogMessages\" l\n" +
            "\t\t\t\t\t\tWHERE l.\"ChatId\" = @ChatId AND l.\"Id\" > @MinId AND l.\"DeletedAt\" IS NULL AND l.\"Text\" ~* 'https?://'\n" +
            "\t\t\t\t\t\tLIMIT @LinksLimit) x)::int AS \"Links\"\n" +
            "\t\t\t\tFROM public.\"DialogAttachments\" a\n" +
            "\t\t\t\tWHERE a.\"ChatId\" = @ChatId AND a.\"MessageId\" > @MinId",
            new { ChatId = chatId, MinId = minId, LinksLimit = LinksCountLimit }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets attachments of a chat by kind, newest first.</summary>
    /// <param name="page">Page parameters.</param>
    /// <param name="kind">Media section.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Section attachment rows.</returns>
    public async Task<IReadOnlyList<MediaAttachmentRow>> GetMediaAttachmentsAsync (
        MediaPage page, MediaKind kind, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (page);
        // Any kind other than Photos and Voice falls back to the files filter, which matches the
        // Files counter in the summary.
        var filter = kind switch
        {
            MediaKind.Photos => "a.\"Kind\" = 0 AND a.\"MimeType\" LIKE 'image/%'",
            MediaKind.Voice => "a.\"Kind\" > 0",
            _ => "a.\"Kind\" = 0 AND (a.\"MimeType\" IS NULL OR a.\"MimeType\" NOT LIKE 'image/%')",
        };
        // Paging is keyset on the attachment id, not the message id. BeforeId must therefore come
        // from the last attachment of the previous page.
        var sql = "SELECT a.\"Id\", a.\"MessageId\", a.\"FileId\", a.\"Name\", a.\"Size\", a.\"MimeType\",\n" +
            "\t\t\t\t\ta.\"Kind\", a.\"DurationMs\", a.\"Width\", a.\"Height\", a.\"Waveform\", a.\"DocumentId\", a.\"ReadUid\",\n" +
            "\t\t\t\t\tm.\"AuthorId\", m.\"CreatedAt\"\n" +
            "\t\t\t\tFROM public.\"DialogAttachments\" a\n" +
            "\t\t\t\tJOIN public.\"DialogMessages\" m ON m.\"ChatId\" = a.\"ChatId\" AND m.\"Id\" = a.\"MessageId\"\n" +
            "\t\t\t\tWHERE a.\"ChatId\" = @ChatId AND a.\"MessageId\" > @MinId AND (@BeforeId IS NULL OR a.\"Id\" < @BeforeId) AND " + filter + "\n" +
            "\t\t\t\t\tAND m.\"DeletedAt\" IS NULL\n" +
            "\t\t\t\tORDER BY a.\"Id\" DESC\n" +
            "\t\t\t\tLIMIT @Limit";

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<MediaAttachmentRow>(new CommandDefinition(
            sql, new { page.ChatId, page.BeforeId, page.Limit, page.MinId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Gets messages containing a link, newest first.</summary>
    /// <param name="page">Page parameters.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Messages of the section.</returns>
    public async Task<IReadOnlyList<MessageRow>> GetLinkMessagesAsync (MediaPage page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (page);
        // BeforeId here is a message id. The https?:// test is case-insensitive and must stay in
        // step with the Links counter.
        var sql = $"SELECT {MessageColumns} FROM public.\"DialogMessages\" m\n" +
            "\t\t\t\tWHERE m.\"ChatId\" = @ChatId AND m.\"Id\" > @MinId AND (@BeforeId IS NULL OR m.\"Id\" < @BeforeId)\n" +
            "\t\t\t\t\tAND m.\"DeletedAt\" IS NULL AND m.\"Text\" ~* 'https?://'\n" +
            "\t\t\t\tORDER BY m.\"Id\" DESC\n" +
            "\t\t\t\tLIMIT @Limit";

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<MessageRow>(new CommandDefinition(
            sql, new { page.ChatId, page.BeforeId, page.Limit, page.MinId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Gets a chat's directory of a user.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Directory identifier; <c>null</c> when not attached.</returns>
    public async Task<long?> GetChatFolderAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT \"DirectoryId\" FROM public.\"DialogChatFolders\" WHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Attaches a chat to a directory of a user.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="userId">Identifier of the user.</param>
    /// <param name="directoryId">Directory identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Directory identifier of the chat.</returns>
    public async Task<long> SetChatFolderAsync (long chatId, long userId, long directoryId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The first directory set for a chat and user wins. Later calls return the stored
        // directory, not the one passed in, so the caller learns the directory actually in effect.
        return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "INSERT INTO public.\"DialogChatFolders\" (\"ChatId\", \"UserId\", \"DirectoryId\")\n" +
            "\t\t\t\tVALUES (@ChatId, @UserId, @DirectoryId) ON CONFLICT (\"ChatId\", \"UserId\") DO NOTHING;\n" +
            "\t\t\t\tSELECT \"DirectoryId\" FROM public.\"DialogChatFolders\" WHERE \"ChatId\" = @ChatId AND \"UserId\" = @UserId",
            new { ChatId = chatId, UserId = userId, DirectoryId = directoryId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Finds a document attachment by its persistent document identifier.</summary>
    /// <param name="documentId">Persistent document identifier.</param>
    /// <param name="userId">Requesting user.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The latest revision attachment; <c>null</c> when missing.</returns>
    public async Task<AttachmentRow> FindDocumentAttachmentAsync (long documentId, long userId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Of all attachments for the document that have an edit key, the one with the highest
        // attachment id is returned. Only members of that attachment's chat can see it.
        return await connection.QuerySingleOrDefaultAsync<AttachmentRow>(new CommandDefinition(
            "SELECT a.\"MessageId\", a.\"ChatId\", a.\"FileId\", a.\"Name\", a.\"Size\", a.\"MimeType\",\n" +
            "\t\t\t\t\ta.\"DocumentId\", a.\"ReadUid\", a.\"EditUid\"\n" +
            "\t\t\t\tFROM public.\"DialogAttachments\" a\n" +
            "\t\t\t\tJOIN public.\"DialogMembers\" mb ON mb.\"ChatId\" = a.\"ChatId\" AND mb.\"UserId\" = @UserId\n" +
            "\t\t\t\tWHERE a.\"DocumentId\" = @DocumentId AND a.\"EditUid\" IS NOT NULL\n" +
            "\t\t\t\tORDER BY a.\"Id\" DESC\n" +
            "\t\t\t\tLIMIT 1",
            new { DocumentId = documentId, UserId = userId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Gets document-attachments of a chat with their resolved owners.</summary>
    /// <param name="chatId">Chat identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Owner user-identifier, document-identifier, read and edit keys.</returns>
    public async Task<IReadOnlyList<(long DocumentId, long OwnerId, string ReadUid, string EditUid)>> GetChatDocumentsAsync (
        long chatId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // DISTINCT ON with ascending attachment id keeps the earliest attachment of each document.
        // The owner is therefore the author of its first revision.
        var rows = await connection.QueryAsync<(long DocumentId, long OwnerId, string ReadUid, string EditUid)>(new CommandDefinition(
            "SELECT DISTINCT ON (a.\"DocumentId\") a.\"DocumentId\", m.\"AuthorId\" AS \"OwnerId\", a.\"ReadUid\", a.\"EditUid\"\n" +
            "\t\t\t\tFROM public.\"DialogAttachments\" a\n" +
            "\t\t\t\tJOIN public.\"DialogMessages\" m ON m.\"ChatId\" = a.\"ChatId\" AND m.\"Id\" = a.\"MessageId\"\n" +
            "\t\t\t\tWHERE a.\"ChatId\" = @ChatId AND a.\"DocumentId\" IS NOT NULL\n" +
            "\t\t\t\tORDER BY a.\"DocumentId\", a.\"Id\"",
            new { ChatId = chatId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Updates the read and edit keys of all revisions of a document.</summary>
    /// <param name="documentId">Persistent document identifier.</param>
    /// <param name="readUid">Read key.</param>
    /// <param name="editUid">Edit key.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public async Task UpdateDocumentLinksAsync (long documentId, string readUid, string editUid, CancellationToken cancellationToken)
    {
        // Every revision of the document, in any chat, gets the same keys.
        await ExecuteAsync ("UPDATE public.\"DialogAttachments\" SET \"ReadUid\" = @ReadUid, \"EditUid\" = @EditUid WHERE \"DocumentId\" = @DocumentId",
            new { DocumentId = documentId, ReadUid = readUid, EditUid = editUid }, cancellationToken).ConfigureAwait (false);
    }
    #endregion

    /// <summary>
    /// Runs a statement on a fresh connection. Multi-statement text such as the delete commands is
    /// sent as one command.
    /// </summary>
    private async Task ExecuteAsync (string sql, object parameters, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Every method opens its own connection and disposes it when done. Nothing is shared between
    /// calls, so separate calls are never in one transaction.
    /// </summary>
    private Task<Npgsql.NpgsqlConnection> OpenAsync (CancellationToken cancellationToken)
    {
        return _connectionProvider.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken);
    }
}
