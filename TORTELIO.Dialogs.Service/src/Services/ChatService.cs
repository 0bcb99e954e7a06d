/*
 * Manages chats on top of a repository. It lists chats and maps them to DTOs, creates direct,
 * group, channel and saved chats, and handles membership, roles, per-member settings, drafts, and
 * read and delivered markers. A DialogEvent is published after each change. Mutating methods first
 * pass the guards RequireChatAsync, RequireMemberAsync or RequireGroupAdminAsync, then write
 * through the repository, then call the external document and file clients, and publish last.
 * Methods that return a ChatDto re-read it through GetChatAsync, so results match what listings
 * produce. Direct and saved chats are found by a key string, and a unique violation on insert is
 * resolved by reading the row again.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Npgsql;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Services
{
    public sealed class ChatService : IChatService
    {
        private readonly IDialogsRepository _repository;
        private readonly IMessageAssembler _assembler;
        private readonly IUserDirectory _users;
        /// <summary>
        /// Used only by ShareHistoryFilesAsync to give newly added members access to files already
        /// attached in the chat.
        /// </summary>
        private readonly IKs24Client _solnolix;
        private readonly IDialogEventPublisher _events;
        private readonly DialogsOptions _options;
        private readonly ILogger<ChatService> _logger;
        /// <summary>
        /// Used to rotate per-message document links and to create per-user upload folders.
        /// </summary>
        private readonly IKs24Documents _documents;

        /// <summary>
        /// Upper bound on the number of rows GetChatsAsync asks the repository for.
        /// </summary>
        private const int MaxChats = 500;
        /// <summary>
        /// Normalize trims titles and descriptions and then cuts them to these lengths.
        /// </summary>
        private const int MaxTitleLength = 300;
        private const int MaxDescriptionLength = 1000;

        /// <summary>
        /// Only the bundle itself is null-checked. Options.Value is read once here, and that same
        /// DialogsOptions instance is used for the service's lifetime.
        /// </summary>
        public ChatService(ChatServiceDependencies dependencies)
        {
            ArgumentNullException.ThrowIfNull(dependencies);
            _repository = dependencies.Repository;
            _assembler = dependencies.Assembler;
            _users = dependencies.Users;
            _solnolix = dependencies.Solnolix;
            _events = dependencies.Events;
            _options = dependencies.Options.Value;
            _logger = dependencies.Logger;
            _documents = dependencies.Documents;
        }

        /// <summary>
        /// Puts the smaller id first, so the order of the two users does not matter: DirectKey(7,
        /// 3) and DirectKey(3, 7) both give "3:7". Invariant culture keeps the number format fixed
        /// for lookups.
        /// </summary>
        public static string DirectKey(long first, long second)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Math.Min(first, second), Math.Max(first, second));
        }

        /// <summary>
        /// Fetches at most MaxChats rows for the user and runs them through the same mapping as a
        /// single chat.
        /// </summary>
        public async Task<IReadOnlyList<ChatDto>> GetChatsAsync(DialogsUser user, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            var rows = await _repository.GetUserChatsAsync(user.Id, MaxChats, cancellationToken).ConfigureAwait(false);
            return await MapChatsAsync(rows, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null row from the repository becomes NotFound. Wrapping the row in a one-element array
        /// reuses MapChatsAsync, which returns one DTO per row, so chats[0] always exists.
        /// </summary>
        public async Task<ChatDto> GetChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            var row = await _repository.GetUserChatAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false)
                ?? throw DialogsException.NotFound("Чат не найден");
            var chats = await MapChatsAsync(new[] { row }, cancellationToken).ConfigureAwait(false);
            return chats[0];
        }

        public async Task<ChatDto> CreateChatAsync(DialogsUser user, Ks24Credentials? credentials, CreateChatRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(request);

            // Drops non-positive ids and the creator's own id, then removes duplicates. For
            // example, [5, 0, 9, 5, creator] becomes [5, 9].
            var memberIds = (request.MemberIds ?? new List<long>())
                .Where(id => id > 0 && id != user.Id)
                .Distinct()
                .ToList();
            // Runs before the type branch, so direct chats also get the organisation check.
            await EnsureSameCustomerAsync(user, credentials, memberIds, cancellationToken).ConfigureAwait(false);

            // Direct chats ignore Title and Description and take their own path, which requires
            // exactly one remaining id.
            if (request.Type == ChatType.Direct)
                return await CreateDirectAsync(user, memberIds, cancellationToken).ConfigureAwait(false);

            // Normalize turns null or whitespace-only titles into null, so those are rejected
            // here.
            var title = Normalize(request.Title, MaxTitleLength);
            if (string.IsNullOrEmpty(title))
                throw DialogsException.BadRequest("Укажите название группы");
            // The +1 counts the creator. With MaxGroupMembers of 10, nine other ids pass and ten
            // are rejected.
            if (memberIds.Count + 1 > _options.MaxGroupMembers)
                throw DialogsException.BadRequest($"В группе не больше {_options.MaxGroupMembers} участников");

            // Any requested type other than Channel is stored as Group here, because Direct
            // returned earlier. The creator is passed separately as OwnerId, not in MemberIds.
            var chatId = await _repository.CreateChatAsync(new NewChat
            {
                CustomerId = user.CustomerId,
                Type = (short)(request.Type == ChatType.Channel ? ChatType.Channel : ChatType.Group),
                Title = title,
                Description = Normalize(request.Description, MaxDescriptionLength),
                OwnerId = user.Id,
                MemberIds = memberIds
            }, cancellationToken).ConfigureAwait(false);

            // Publishes before re-reading, and the result comes from GetChatAsync so it holds the
            // creator's per-member fields.
            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            return await GetChatAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ChatDto> UpdateChatAsync(DialogsUser user, long chatId, UpdateChatRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Requires a shared chat and at least admin role. The chat row is also needed to
            // compare the forum flag.
            var (chat, _) = await RequireGroupAdminAsync(user, chatId, cancellationToken).ConfigureAwait(false);
            var title = Normalize(request.Title, MaxTitleLength);
            if (string.IsNullOrEmpty(title))
                throw DialogsException.BadRequest("Укажите название группы");

            // The description is normalized the same way as at creation, and a blank one is passed
            // on as null.
            await _repository.UpdateChatAsync(chat.Id, title, Normalize(request.Description, MaxDescriptionLength), cancellationToken).ConfigureAwait(false);
            // The forum flag is written only when the request carries a value that differs from
            // the stored one.
            if (request.IsForum.HasValue && request.IsForum.Value != chat.IsForum)
                await _repository.SetForumAsync(chat.Id, request.IsForum.Value, cancellationToken).ConfigureAwait(false);

            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            return await GetChatAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            // The admin check runs first, so a non-shared chat fails with BadRequest before the
            // owner-only rule is applied.
            var (_, member) = await RequireGroupAdminAsync(user, chatId, cancellationToken).ConfigureAwait(false);
            if (member.Role != (short)MemberRole.Owner) throw DialogsException.Forbidden("Удалить группу может только владелец");

            // Members are read before the delete so the chat.removed event can carry the ids of
            // everyone who was in the chat.
            var members = await _repository.GetMembersAsync(chatId, cancellationToken).ConfigureAwait(false);
            await _repository.DeleteChatAsync(chatId, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.removed", chatId, user.Id, members.Select(m => m.UserId).ToArray(), cancellationToken).ConfigureAwait(false);
        }

        public async Task LeaveChatAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Checks existence, then membership, then the type, so a missing chat and a non-member
            // both report NotFound before the type check.
            var chat = await RequireChatAsync(chatId, cancellationToken).ConfigureAwait(false);
            var member = await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            if (!ChatTypes.IsShared(chat.Type))
                throw DialogsException.BadRequest("Из личного чата выйти нельзя");

            // Every member except the one leaving; this decides whether the chat survives.
            var others = (await _repository.GetMembersAsync(chatId, cancellationToken).ConfigureAwait(false))
                .Where(m => m.UserId != user.Id).ToList();

            // When the last member leaves, the chat is deleted outright, and only the leaver is
            // notified.
            if (others.Count == 0)
            {
                await _repository.DeleteChatAsync(chatId, cancellationToken).ConfigureAwait(false);
                await PublishAsync("chat.removed", chatId, user.Id, new[] { user.Id }, cancellationToken).ConfigureAwait(false);
                return;
            }

            // An owner who leaves hands over ownership before being removed. The successor has the
            // largest numeric Role, with ties going to the earliest JoinedAt. First cannot fail
            // because others is non-empty here.
            if (member.Role == (short)MemberRole.Owner)
            {
                var successor = others.OrderByDescending(m => m.Role).ThenBy(m => m.JoinedAt).First();
                await _repository.SetMemberRoleAsync(chatId, successor.UserId, (short)MemberRole.Owner, cancellationToken).ConfigureAwait(false);
            }

            // After removal, old document links are swapped for new ones. chat.updated then goes
            // out for the remaining members, and chat.removed goes to the leaver through
            // ExtraUserIds.
            await _repository.RemoveMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            await RotateDocumentLinksAsync(chatId, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.removed", chatId, user.Id, new[] { user.Id }, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<ChatMemberDto>> GetMembersAsync(DialogsUser user, Ks24Credentials? credentials, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Only a member may list members; others get NotFound.
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            var members = await _repository.GetMembersAsync(chatId, cancellationToken).ConfigureAwait(false);
            // User details are looked up in one batch for all member ids and then matched by id.
            var users = (await _users.GetUsersAsync(credentials, members.Select(m => m.UserId).ToList(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(u => u.Id);
            return members.Select(m =>
            {
                // If the directory returns no entry for a member, the name falls back to the
                // numeric id, and Email and Position stay null.
                users.TryGetValue(m.UserId, out var info);
                return new ChatMemberDto
                {
                    UserId = m.UserId,
                    Name = info?.Name ?? m.UserId.ToString(CultureInfo.InvariantCulture),
                    Email = info?.Email,
                    Position = info?.Position,
                    Role = (MemberRole)m.Role,
                    LastReadMessageId = m.LastReadMessageId
                };
            }).ToList();
        }

        public async Task AddMembersAsync(DialogsUser user, Ks24Credentials? credentials, long chatId, MembersRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Requires admin role in a shared chat.
            await RequireGroupAdminAsync(user, chatId, cancellationToken).ConfigureAwait(false);

            var current = await _repository.GetMembersAsync(chatId, cancellationToken).ConfigureAwait(false);
            var currentIds = new HashSet<long>(current.Select(m => m.UserId));
            // Ids that are non-positive, already members or repeated are dropped. If nothing is
            // left, the method returns without checks, writes or events.
            var added = (request.UserIds ?? new List<long>()).Where(id => id > 0 && !currentIds.Contains(id)).Distinct().ToList();
            if (added.Count == 0) return;
            // Current plus new members are counted against the cap. For example, 8 members plus 3
            // added with a cap of 10 is rejected.
            if (current.Count + added.Count > _options.MaxGroupMembers)
                throw DialogsException.BadRequest($"В группе не больше {_options.MaxGroupMembers} участников");

            // The organisation check runs after the size check and before any write.
            await EnsureSameCustomerAsync(user, credentials, added, cancellationToken).ConfigureAwait(false);
            await _repository.AddMembersAsync(chatId, added, cancellationToken).ConfigureAwait(false);
            // Failures to share files are logged inside ShareHistoryFilesAsync, so the new members
            // stay added even when sharing fails.
            await ShareHistoryFilesAsync(credentials, chatId, added, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveMemberAsync(DialogsUser user, long chatId, long userId, CancellationToken cancellationToken)
        {
            // The caller must be an admin. Beyond the owner rule below, there is no check of the
            // target's role.
            await RequireGroupAdminAsync(user, chatId, cancellationToken).ConfigureAwait(false);
            var member = await _repository.GetMemberAsync(chatId, userId, cancellationToken).ConfigureAwait(false);
            // Removing someone who is not a member does nothing and publishes no event.
            if (member is null) return;
            if (member.Role == (short)MemberRole.Owner)
                throw DialogsException.Forbidden("Владельца группы удалить нельзя");

            await _repository.RemoveMemberAsync(chatId, userId, cancellationToken).ConfigureAwait(false);
            // Links are rotated after the removal. The removed user receives chat.removed through
            // ExtraUserIds, and the others receive chat.updated.
            await RotateDocumentLinksAsync(chatId, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.removed", chatId, user.Id, new[] { userId }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// For each document attached in the chat, deletes the old read and edit links, creates new
        /// ones and stores the new uids on the message. A DialogsKs24Exception is logged per
        /// document and the loop moves on, but other exceptions propagate. If deleting succeeds and
        /// creating fails, the message keeps its old uids.
        /// </summary>
        private async Task RotateDocumentLinksAsync(long chatId, CancellationToken cancellationToken)
        {
            var documents = await _repository.GetChatDocumentsAsync(chatId, cancellationToken).ConfigureAwait(false);
            foreach (var (messageId, documentId, readUid, editUid) in documents)
            {
                try
                {
                    await _documents.DeleteLinksAsync(documentId, new DocumentLinks
                    {
                        ReadUid = readUid,
                        EditUid = editUid
                    }, cancellationToken).ConfigureAwait(false);

                    var links = await _documents.CreateLinksAsync(documentId, messageId, cancellationToken).ConfigureAwait(false);
                    await _repository.UpdateDocumentLinksAsync(messageId, links.ReadUid, links.EditUid, cancellationToken).ConfigureAwait(false);
                }
                catch (DialogsKs24Exception exception)
                {
                    _logger.LogWarning(exception, "Диалоги: ссылки на документ {DocumentId} чата {ChatId} не пересозданы", messageId, chatId);
                }
            }
        }

        public async Task<long> GetUploadFolderAsync(DialogsUser user, Ks24Credentials? credentials, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Chat existence is checked first, because its title is needed to name the folder.
            var chat = await RequireChatAsync(chatId, cancellationToken).ConfigureAwait(false);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);

            // Each chat and user pair gets one folder, which is created only on the first call and
            // then returned from the repository.
            var existing = await _repository.GetChatFolderAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            if (existing.HasValue) return existing.Value;

            // A chat with a blank title, such as a direct chat, gets a generated folder name built
            // from its id.
            var title = string.IsNullOrWhiteSpace(chat.Title)
                ? string.Format(CultureInfo.InvariantCulture, "Чат {0}", chatId)
                : chat.Title;
            var folderId = await _documents.CreateChatFolderAsync(credentials, title, cancellationToken).ConfigureAwait(false);
            // Returns the id that SetChatFolderAsync reports, not folderId directly.
            return await _repository.SetChatFolderAsync(chatId, user.Id, folderId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> GetEditLinkAsync(DialogsUser user, long documentId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // The lookup takes the document id together with the user, and a null result becomes
            // NotFound. The stored edit uid is returned as it is.
            var attachment = await _repository.FindDocumentAttachmentAsync(documentId, user.Id, cancellationToken).ConfigureAwait(false)
                ?? throw DialogsException.NotFound("Документ не найден");
            return attachment.EditUid;
        }

        public async Task SetMemberRoleAsync(DialogsUser user, long chatId, long userId, MemberRoleRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Only the owner may change roles, which means passing the admin guard and then the
            // owner check.
            var (_, member) = await RequireGroupAdminAsync(user, chatId, cancellationToken).ConfigureAwait(false);
            if (member.Role != (short)MemberRole.Owner)
                throw DialogsException.Forbidden("Администраторов назначает владелец группы");
            // Owner cannot be assigned this way, and the owner cannot change their own role.
            // Ownership moves only when the owner leaves.
            if (request.Role == MemberRole.Owner || userId == user.Id)
                throw DialogsException.BadRequest("Эту роль назначить нельзя");
            // The target must already be a member, otherwise NotFound.
            await RequireMemberAsync(chatId, userId, cancellationToken).ConfigureAwait(false);
            await _repository.SetMemberRoleAsync(chatId, userId, (short)request.Role, cancellationToken).ConfigureAwait(false);
            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateSettingsAsync(DialogsUser user, long chatId, MemberSettingsRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(request);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            // Pinned, archived and marked-unread values are copied from the request as given. The
            // mute fields are set only in the branches below.
            var settings = new MemberSettings
            {
                ChatId = chatId,
                UserId = user.Id,
                IsPinned = request.IsPinned,
                IsArchived = request.IsArchived,
                IsMarkedUnread = request.IsMarkedUnread
            };

            // IsMuted works in three states. null leaves mute untouched. false unmutes and clears
            // the end time. true with MutedUntil sets a timed mute with the flag off. true without
            // a time sets an indefinite mute and clears the end time.
            if (request.IsMuted == false)
            {
                settings.IsMuted = false;
                settings.SetMutedUntil = true;
            }
            else if (request.IsMuted == true)
            {
                if (request.MutedUntil.HasValue)
                {
                    // SpecifyKind relabels the value as UTC without converting it, so a client
                    // time of 12:00 is stored as 12:00 UTC whatever its Kind. It must be strictly
                    // later than now.
                    var until = DateTime.SpecifyKind(request.MutedUntil.Value, DateTimeKind.Utc);
                    if (until <= DateTime.UtcNow)
                        throw DialogsException.BadRequest("Время уже прошло");
                    // A timed mute keeps IsMuted false. MapChatsAsync still reports the chat as
                    // muted while MutedUntil is in the future.
                    settings.IsMuted = false;
                    settings.SetMutedUntil = true;
                    settings.MutedUntil = until;
                }
                else
                {
                    settings.IsMuted = true;
                    settings.SetMutedUntil = true;
                }
            }

            await _repository.UpdateMemberSettingsAsync(settings, cancellationToken).ConfigureAwait(false);
            await PublishAsync("member.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task ClearHistoryAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            // Clearing is per user. The member.updated event lets that user's clients refresh, and
            // other members' histories are not touched.
            await _repository.ClearHistoryAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            await PublishAsync("member.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ChatDto> GetOrCreateSavedAsync(DialogsUser user, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Saved chats share the lookup used for direct chats. The "saved:" prefix cannot
            // collide with DirectKey, which always starts with a digit or a minus sign.
            var key = SavedKey(user.Id);
            var existing = await _repository.FindDirectChatAsync(user.CustomerId, key, cancellationToken).ConfigureAwait(false);
            long chatId;
            if (existing is not null)
            {
                chatId = existing.Id;
            }
            else
            {
                try
                {
                    // A saved chat is created with no MemberIds; the user appears only as OwnerId.
                    chatId = await _repository.CreateChatAsync(new NewChat
                    {
                        CustomerId = user.CustomerId,
                        Type = (short)ChatType.Saved,
                        OwnerId = user.Id,
                        DirectKey = key
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.UniqueViolation)
                {
                    var second = await _repository.FindDirectChatAsync(user.CustomerId, key, cancellationToken).ConfigureAwait(false);
                    chatId = second!.Id;
                }

                // The event is published only when this call took the creation branch.
                await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            }
            return await GetChatAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Invariant culture keeps the key identical to the one that was stored.
        /// </summary>
        public static string SavedKey(long userId) => "saved:" + userId.ToString(CultureInfo.InvariantCulture);

        public async Task MarkDeliveredAsync(DialogsUser user, DeliveredRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            // A null request or null items are tolerated. Entries are grouped per chat, keeping
            // the highest message id, and at most 200 chats are handled. For example,
            // [(1,10),(1,12),(2,5)] becomes [(1,12),(2,5)].
            var items = (request?.Items ?? new List<DeliveredItem>())
                .Where(i => i != null && i.ChatId > 0 && i.MessageId > 0)
                .GroupBy(i => i.ChatId)
                .Select(g => new DeliveredItem { ChatId = g.Key, MessageId = g.Max(i => i.MessageId) })
                .Take(200)
                .ToList();
            foreach (var item in items)
            {
                // Chats the user does not belong to are skipped silently instead of failing the
                // whole batch.
                if (await _repository.GetMemberAsync(item.ChatId, user.Id, cancellationToken).ConfigureAwait(false) is null)
                    continue;
                // The event goes out only when the repository reports the marker was set. It is
                // built directly because PublishAsync has no MessageId parameter.
                if (await _repository.SetLastDeliveredAsync(item.ChatId, user.Id, item.MessageId, cancellationToken).ConfigureAwait(false))
                    await _events.PublishAsync(new DialogEvent
                    {
                        Type = "delivered",
                        ChatId = item.ChatId,
                    ActorId = user.Id,
                    MessageId = item.MessageId
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task SetDraftAsync(DialogsUser user, long chatId, DraftRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            // A null request is treated as an empty draft. Text longer than MaxMessageLength is
            // cut, so with a limit of 4000, a 5000-character draft keeps its first 4000.
            var text = request?.Text;
            if (!string.IsNullOrEmpty(text) && text.Length > _options.MaxMessageLength)
                text = text.Substring(0, _options.MaxMessageLength);
            // Null, empty or whitespace-only text is stored as null.
            await _repository.SetDraftAsync(chatId, user.Id, string.IsNullOrWhiteSpace(text) ? null : text, cancellationToken).ConfigureAwait(false);
            await PublishAsync("member.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task MarkReadAsync(DialogsUser user, long chatId, ReadRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            ArgumentNullException.ThrowIfNull(request);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            // Unlike MarkDeliveredAsync, a null request throws. The read event is sent only when
            // the repository reports the marker was set.
            if (await _repository.SetLastReadAsync(chatId, user.Id, request.MessageId, cancellationToken).ConfigureAwait(false))
            {
                await _events.PublishAsync(new DialogEvent
                {
                    Type = "read",
                    ChatId = chatId,
                    ActorId = user.Id,
                    MessageId = request.MessageId
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Typing is not stored. It only passes the membership check and publishes an event.
        /// </summary>
        public async Task TypingAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            await EnsureMemberAsync(user, chatId, cancellationToken).ConfigureAwait(false);
            await PublishAsync("typing", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Public form of the membership guard; non-members get the same NotFound as a missing
        /// chat.
        /// </summary>
        public async Task EnsureMemberAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Trims, maps null or empty to null, and cuts to maxLength. For example, "  abc  " with
        /// maxLength 2 gives "ab".
        /// </summary>
        private static string? Normalize(string? value, int maxLength)
        {
            var result = value?.Trim();
            if (string.IsNullOrEmpty(result)) return null;
            return result.Length <= maxLength ? result : result.Substring(0, maxLength);
        }

        private async Task<ChatDto> CreateDirectAsync(DialogsUser user, IReadOnlyList<long> memberIds, CancellationToken cancellationToken)
        {
            // Exactly one other user must remain after filtering, so a request that lists only the
            // creator is rejected.
            if (memberIds.Count != 1)
                throw DialogsException.BadRequest("В личном чате один собеседник");
            var key = DirectKey(user.Id, memberIds[0]);
            // If the pair already has a chat, it is returned as is, without creating anything or
            // publishing an event.
            var existing = await _repository.FindDirectChatAsync(user.CustomerId, key, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
                return await GetChatAsync(user, existing.Id, cancellationToken).ConfigureAwait(false);
            long chatId;
            try
            {
                chatId = await _repository.CreateChatAsync(new NewChat
                {
                    CustomerId = user.CustomerId,
                    Type = (short)ChatType.Direct,
                    OwnerId = user.Id,
                    DirectKey = key,
                    MemberIds = memberIds
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                existing = await _repository.FindDirectChatAsync(user.CustomerId, key, cancellationToken).ConfigureAwait(false);
                chatId = existing?.Id ?? throw DialogsException.BadRequest("Чат не создан, повторите");
            }

            await PublishAsync("chat.updated", chatId, user.Id, null, cancellationToken).ConfigureAwait(false);
            return await GetChatAsync(user, chatId, cancellationToken).ConfigureAwait(false);
        }

        private async Task EnsureSameCustomerAsync(DialogsUser user, Ks24Credentials? credentials, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
        {
            // An empty list needs no directory call.
            if (userIds.Count == 0) return;
            var users = await _users.GetUsersAsync(credentials, userIds, cancellationToken).ConfigureAwait(false);
            // Customer id 0 on either side counts as a match. Ids the directory does not return
            // are never in allowed, so they fail. For example, a user in customer 5 asking for [7,
            // 8], where 7 is in customer 5 and 8 is not returned, is rejected.
            var allowed = users.Where(u => u.CustomerId == 0 || user.CustomerId == 0 || u.CustomerId == user.CustomerId)
                .Select(u => u.Id).ToHashSet();
            if (userIds.Any(id => !allowed.Contains(id)))
                throw DialogsException.BadRequest("Пользователь не найден в вашей организации");
        }

        /// <summary>
        /// Shares every file attached in the chat with the given users in one call. Nothing is sent
        /// when there are no files, and a DialogsKs24Exception is only logged.
        /// </summary>
        private async Task ShareHistoryFilesAsync(Ks24Credentials credentials, long chatId, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
        {
            var files = await _repository.GetChatAttachmentsAsync(chatId, cancellationToken).ConfigureAwait(false);
            if (files.Count == 0) return;
            try
            {
                await _solnolix.ShareFilesAsync(credentials, files.Select(f => f.FileId).ToList(), userIds, cancellationToken).ConfigureAwait(false);
            }
            catch (DialogsKs24Exception exception)
            {
                _logger.LogWarning(exception, "Диалоги: доступ к файлам чата {ChatId} новым участникам не выдан", chatId);
            }
        }

        /// <summary>
        /// Works in batches: member ids for all chats in one query, last messages in one query, and
        /// one assembler pass. The results are then joined to rows by id. The now value is captured
        /// once, so every row is judged against the same instant.
        /// </summary>
        private async Task<IReadOnlyList<ChatDto>> MapChatsAsync(IReadOnlyList<ChatListRow> rows, CancellationToken cancellationToken)
        {
            var chatIds = rows.Select(r => r.Id).ToList();
            // The ILookup returns an empty sequence for a chat with no member rows instead of
            // throwing.
            var members = (await _repository.GetMemberIdsAsync(chatIds, cancellationToken).ConfigureAwait(false)).ToLookup(m => m.ChatId);
            var lastIds = rows.Where(r => r.LastMessageId.HasValue).Select(r => r.LastMessageId!.Value).ToList();
            var messages = await _repository.GetMessagesByIdsAsync(lastIds, cancellationToken).ConfigureAwait(false);
            var dtos = await _assembler.BuildAsync(messages, cancellationToken).ConfigureAwait(false);
            var lastMessages = dtos.ToDictionary(m => m.Id);
            var now = DateTime.UtcNow;

            return rows.Select(row =>
            {
                var dto = new ChatDto
                {
                    Id = row.Id,
                    Type = (ChatType)row.Type,
                    Title = row.Title,
                    Description = row.Description,
                    OwnerId = row.OwnerId,
                    MemberIds = members[row.Id].Select(m => m.UserId).ToList()
                };
                // The last message is shown only if its id is above ClearedBeforeId and the
                // assembler returned it. For example, ClearedBeforeId 50 with last id 50 shows
                // nothing.
                dto.LastMessage = row.LastMessageId.HasValue && row.LastMessageId.Value > row.ClearedBeforeId
                    && lastMessages.TryGetValue(row.LastMessageId.Value, out var last) ? last : null;
                dto.UnreadCount = row.UnreadCount;
                dto.LastReadMessageId = row.LastReadMessageId;
                dto.OthersLastReadMessageId = row.OthersLastReadMessageId;
                dto.Role = (MemberRole)row.Role;
                // A chat counts as muted if either the flag is set or a timed mute is still
                // running. MutedUntil is reported only while that timer is active.
                dto.IsMuted = row.IsMuted || IsMutedNow(row.MutedUntil, now);
                dto.MutedUntil = IsMutedNow(row.MutedUntil, now) ? DateTime.SpecifyKind(row.MutedUntil!.Value, DateTimeKind.Utc) : null;
                dto.IsArchived = row.IsArchived;
                dto.IsMarkedUnread = row.IsMarkedUnread;
                dto.ClearedBeforeId = row.ClearedBeforeId;
                dto.IsForum = row.IsForum;
                dto.IsPinned = row.IsPinned;
                dto.UnreadMentions = row.UnreadMentions;
                // Reading implies delivery, so the higher of the two markers is reported. For
                // example, delivered 40 and read 42 gives 42.
                dto.OthersLastDeliveredMessageId = Math.Max(row.OthersLastDeliveredMessageId, row.OthersLastReadMessageId);
                dto.Draft = row.DraftText;
                // Database timestamps are relabelled as UTC without conversion.
                dto.DraftUpdatedAt = row.DraftUpdatedAt.HasValue ? DateTime.SpecifyKind(row.DraftUpdatedAt.Value, DateTimeKind.Utc) : null;
                dto.CreatedAt = DateTime.SpecifyKind(row.CreatedAt, DateTimeKind.Utc);
                // Activity falls back to the creation time when the chat has no messages.
                dto.ActivityAt = DateTime.SpecifyKind(row.LastMessageAt ?? row.CreatedAt, DateTimeKind.Utc);
                return dto;
            }).ToList();
        }

        /// <summary>
        /// The comparison is strictly greater, so a mute ending exactly at now no longer counts.
        /// </summary>
        public static bool IsMutedNow(DateTime? mutedUntil, DateTime now)
        {
            return mutedUntil.HasValue && mutedUntil.Value > now;
        }

        private async Task<ChatRow> RequireChatAsync(long chatId, CancellationToken cancellationToken)
        {
            return await _repository.GetChatAsync(chatId, cancellationToken).ConfigureAwait(false)
                ?? throw DialogsException.NotFound("Чат не найден");
        }

        /// <summary>
        /// A non-member gets the same NotFound as a missing chat, so the two cases cannot be told
        /// apart.
        /// </summary>
        private async Task<MemberRow> RequireMemberAsync(long chatId, long userId, CancellationToken cancellationToken)
        {
            return await _repository.GetMemberAsync(chatId, userId, cancellationToken).ConfigureAwait(false)
                ?? throw DialogsException.NotFound("Чат не найден");
        }

        /// <summary>
        /// The checks run in order: chat exists, caller is a member, chat is shared, then role is
        /// at least Admin. Both rows are returned so callers can add owner-only rules or reuse chat
        /// fields.
        /// </summary>
        private async Task<(ChatRow Chat, MemberRow Member)> RequireGroupAdminAsync(DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(user);
            var chat = await RequireChatAsync(chatId, cancellationToken).ConfigureAwait(false);
            var member = await RequireMemberAsync(chatId, user.Id, cancellationToken).ConfigureAwait(false);
            if (!ChatTypes.IsShared(chat.Type))
                throw DialogsException.BadRequest("Действие доступно только в группе");
            if (member.Role < (short)MemberRole.Admin)
                throw DialogsException.Forbidden("Нужны права администратора группы");
            return (chat, member);
        }

        /// <summary>
        /// Returns the publisher's task without awaiting it. ExtraUserIds names users outside the
        /// chat's current member list who should still get the event, such as removed or departed
        /// members.
        /// </summary>
        private Task PublishAsync(string type, long chatId, long actorId, long[]? extraUserIds, CancellationToken cancellationToken)
        {
            return _events.PublishAsync(new DialogEvent
            {
                Type = type,
                ChatId = chatId,
                ActorId = actorId,
                ExtraUserIds = extraUserIds
            }, cancellationToken);
        }
    }
}
