using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Services
{
    /// <summary>
    /// Бизнес-логика сообщений: отправка, правка, удаление, реакции, пересылка, поиск и
    /// непрочитанные. Каждое действие проверяет, что пользователь — участник чата.
    /// </summary>
    public sealed class MessageService : IMessageService
    {
        private readonly IDialogsRepository _repository;
        private readonly IMessageAssembler _assembler;
        private readonly IUserDirectory _users;
        private readonly IKs24Client _solnolix;
        private readonly IDialogEventPublisher _events;
        private readonly DialogsOptions _options;
        private readonly ILogger<MessageService> _logger;
        private readonly IPeopleRepository _people;
        private readonly IKs24Documents _documents;
        private readonly BotCommandQueue _botCommands;

        /// <summary>
        /// Максимум сообщений на одной странице ленты.
        /// </summary>
        private const int MaxPageSize = 100;

        private const int SearchLimit = 50;
        private const int MinSearchLength = 2;
        private const int MaxEmojiLength = 32;
        private const int NotificationPreviewLength = 200;
        private const int MaxBatchMessages = 100;
        private const int MaxForwardChats = 10;
        private const int MaxMediaPage = 100;
        private const int LinkTextPreviewLength = 300;
        private const int MaxTopicTitleLength = 128;

        private static readonly Regex UrlPattern = new Regex(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds (1));

        public MessageService(ChatServiceDependencies dependencies)
        {
            ArgumentNullException.ThrowIfNull (dependencies);
            _repository = dependencies.Repository;
            _assembler = dependencies.Assembler;
            _users = dependencies.Users;
            _solnolix = dependencies.Solnolix;
            _events = dependencies.Events;
            _options = dependencies.Options.Value;
            _logger = dependencies.MessageLogger;
            _people = dependencies.People;
            _documents = dependencies.Documents;
            _botCommands = dependencies.BotCommands;
        }

        public async Task<IReadOnlyList<MessageDto>> GetMessagesAsync (DialogsUser user, long chatId, MessagesQuery query, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            query ??= new MessagesQuery ();
            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            var page = new MessagePage {
                ChatId = chatId,
                MinId = member.ClearedBeforeId,
                ThreadRootId = query.ThreadRootId,
                BeforeId = query.BeforeId,
                AfterId = query.AfterId,
                Limit = Math.Clamp (query.Limit, 1, MaxPageSize)
            };

            var rows = await _repository.GetMessagesAsync (page, cancellationToken).ConfigureAwait (false);
            return await _assembler.BuildAsync (rows, user.Id, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> GetMessageAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
        {
            var row = await RequireMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            return await BuildOneAsync (row, user.Id, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> SendAsync (DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken)
        {
            var prepared = await PrepareAsync (user, credentials, chatId, request, cancellationToken).ConfigureAwait (false);
            var result = await DeliverAsync (prepared, cancellationToken).ConfigureAwait (false);
            if (request.ThreadRootId is null) {
                await _repository.SetDraftAsync (chatId, user.Id, null, cancellationToken).ConfigureAwait (false);
            }

            return result;
        }

        public async Task<NewMessage> PrepareAsync (DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            ArgumentNullException.ThrowIfNull (request);

            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            await EnsureCanPostAsync (chatId, member, request.ThreadRootId is not null, cancellationToken).ConfigureAwait (false);

            var text = NormalizeText (request.Text);
            var fileIds = (request.FileIds ?? new List<long> ()).Where (id => id > 0).Distinct ().ToList ();
            if (string.IsNullOrEmpty (text) && fileIds.Count == 0) {
                throw DialogsException.BadRequest ("Пустое сообщение");
            }

            if (fileIds.Count > _options.MaxAttachments) {
                throw DialogsException.BadRequest ($"Не больше {_options.MaxAttachments} файлов в сообщении");
            }

            await ValidateReferencesAsync (chatId, request, cancellationToken).ConfigureAwait (false);
            var attachments = await LoadAttachmentsAsync (credentials, fileIds, request.Files, cancellationToken).ConfigureAwait (false);
            var mentions = await ResolveMentionsAsync (user, chatId, request.MentionIds, cancellationToken).ConfigureAwait (false);

            // Файлы из solnolix.core остаются доступны только автору — делимся также с участниками,
            // иначе они не смогут скачать вложение. Файлы документов доступ получили при CreateLinksAsync.
            var coreFileIds = attachments.Where (a => a.DocumentId is null).Select (a => a.FileId).ToList ();
            if (coreFileIds.Count > 0) {
                await ShareWithMembersAsync (user, credentials, chatId, coreFileIds, cancellationToken).ConfigureAwait (false);
            }

            return new NewMessage {
                ChatId = chatId,
                AuthorId = user.Id,
                Kind = (short)MessageKind.Text,
                Text = text ?? string.Empty,
                ReplyToId = request.ReplyToId,
                ThreadRootId = request.ThreadRootId,
                Attachments = attachments,
                MentionIds = mentions,
            };
        }

        public async Task<MessageDto> DeliverAsync (NewMessage message, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (message);
            var row = await _repository.InsertMessageAsync (message, cancellationToken).ConfigureAwait (false);
            await PublishAsync ("message.created", row, message.AuthorId, cancellationToken).ConfigureAwait (false);

            // Сообщение с командой бота ставится в очередь; сообщения, отправленные самими ботами
            // (задан BotName), в очередь не попадают.
            if (message.BotName is null && BotCommandQueue.ParseCommand (row.Text) is not null) {
                _botCommands.Messages.Writer.TryWrite (row);
            }

            // Новый ответ в теме меняет счётчик ответов и превью исходного сообщения у всех,
            // у кого это сообщение загружено в ленте.
            if (row.ThreadRootId is not null) {
                await PublishAsync ("message.updated", row.ChatId, row.ThreadRootId.Value, message.AuthorId, cancellationToken).ConfigureAwait (false);
            }

            return await BuildOneAsync (row, message.AuthorId, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> EditAsync (DialogsUser user, long messageId, EditMessageRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (request);
            var row = await RequireMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);

            if (row.AuthorId != user.Id || row.DeletedAt is not null || row.Kind != (short)MessageKind.Text) {
                throw DialogsException.Forbidden ("Изменить можно только своё сообщение");
            }

            var text = NormalizeText (request.Text);
            if (string.IsNullOrEmpty (text) && !row.HasAttachments) {
                throw DialogsException.BadRequest ("Пустое сообщение");
            }

            await _repository.UpdateMessageTextAsync (messageId, text ?? string.Empty, DateTime.UtcNow, cancellationToken).ConfigureAwait (false);
            await PublishAsync ("message.updated", row.ChatId, messageId, user.Id, cancellationToken).ConfigureAwait (false);
            return await GetMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
        }

        public async Task DeleteAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
        {
            var row = await RequireMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            if (row.DeletedAt is not null) {
                return;
            }

            await EnsureCanDeleteAsync (user, row, cancellationToken).ConfigureAwait (false);
            await DeleteRowAsync (user, row, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageReadersDto> GetReadersAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
        {
            var row = await RequireMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            var members = (await _repository.GetMembersAsync (row.ChatId, cancellationToken).ConfigureAwait (false))
                .Where (m => m.UserId != row.AuthorId).ToList ();

            return new MessageReadersDto {
                ReadUserIds = members.Where (m => m.LastReadMessageId >= messageId).Select (m => m.UserId).ToList (),
                DeliveredUserIds = members.Where (m => m.LastDeliveredMessageId >= messageId && m.LastReadMessageId < messageId).Select (m => m.UserId).ToList (),
            };
        }

        public async Task<MediaSummaryDto> GetMediaSummaryAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            var summary = await _repository.GetMediaSummaryAsync (chatId, member.ClearedBeforeId, cancellationToken).ConfigureAwait (false);
            return new MediaSummaryDto {
                Photos = summary.Photos,
                Files = summary.Files,
                Links = summary.Links,
                Voice = summary.Voice,
                LinksLimited = summary.Links >= DialogsRepository.LinksCountLimit,
            };
        }

        public async Task<IReadOnlyList<MediaItemDto>> GetMediaAsync (DialogsUser user, long chatId, MediaQuery query, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            query ??= new MediaQuery ();
            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);

            var page = new MediaPage {
                ChatId = chatId,
                BeforeId = query.BeforeId,
                Limit = Math.Clamp (query.Limit, 1, MaxMediaPage),
                MinId = member.ClearedBeforeId,
            };

            if (query.Kind == MediaKind.Links) {
                var link = await _repository.GetLinkMessagesAsync (page, cancellationToken).ConfigureAwait (false);
                return link.Select (m => new MediaItemDto {
                    Id = m.Id,
                    MessageId = m.Id,
                    AuthorId = m.AuthorId,
                    CreatedAt = DateTime.SpecifyKind (m.CreatedAt, DateTimeKind.Utc),
                    Text = MessageAssembler.Preview (m.Text, LinkTextPreviewLength),
                    Urls = UrlPattern.Matches (m.Text ?? string.Empty)
                        .Select (match => match.Value.TrimEnd ('.', ',', ')', ';', ':', '!', '?')).Distinct ().ToList (),
                }).ToList ();
            }

            var rows = await _repository.GetMediaAttachmentsAsync (page, query.Kind, cancellationToken).ConfigureAwait (false);
            return rows.Select (f => new MediaItemDto {
                Id = f.Id,
                MessageId = f.MessageId,
                AuthorId = f.AuthorId,
                CreatedAt = DateTime.SpecifyKind (f.CreatedAt, DateTimeKind.Utc),
                Attachment = new AttachmentDto {
                    FileId = f.FileId,
                    Name = f.Name,
                    Size = f.Size,
                    MimeType = f.MimeType,
                    Kind = (AttachmentKind)f.Kind,
                    DurationMs = f.DurationMs,
                    Width = f.Width,
                    Height = f.Height,
                    Waveform = f.Waveform,
                    DocumentId = f.DocumentId,
                    ReadUid = f.ReadUid,
                },
            }).ToList ();
        }

        public async Task DeleteManyAsync (DialogsUser user, DeleteMessagesRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var ids = BatchIds (request?.MessageIds);

            var rows = await _repository.GetMessagesByIdsAsync (ids, cancellationToken).ConfigureAwait (false);
            if (rows.Count != ids.Count) {
                throw DialogsException.NotFound ("Сообщение не найдено");
            }

            var live = rows.Where (r => r.DeletedAt is null).ToList ();
            foreach (var row in live) {
                await RequireMemberAsync (row.ChatId, user.Id, cancellationToken).ConfigureAwait (false);
                await EnsureCanDeleteAsync (user, row, cancellationToken).ConfigureAwait (false);
            }

            foreach (var row in live) {
                await DeleteRowAsync (user, row, cancellationToken).ConfigureAwait (false);
            }
        }

        public async Task<IReadOnlyList<MessageDto>> ForwardAsync (DialogsUser user, Ks24Credentials credentials, ForwardMessagesRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            ArgumentNullException.ThrowIfNull (request);

            var ids = BatchIds (request.MessageIds);
            var chatIds = (request.ChatIds ?? new List<long> ()).Where (id => id > 0).Distinct ().ToList ();
            if (chatIds.Count == 0 || chatIds.Count > MaxForwardChats) {
                throw DialogsException.BadRequest ($"Выберите от 1 до {MaxForwardChats} чатов");
            }

            var rows = await _repository.GetMessagesByIdsAsync (ids, cancellationToken).ConfigureAwait (false);
            var sources = rows.Where (r => r.DeletedAt is null && r.Kind == (short)MessageKind.Text)
                .OrderBy (r => r.CreatedAt).ThenBy (r => r.Id).ToList ();
            if (sources.Count == 0) {
                throw DialogsException.BadRequest ("Нет сообщений для пересылки");
            }

            foreach (var chatId in sources.Select (r => r.ChatId).Distinct ()) {
                await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            }

            foreach (var chatId in chatIds) {
                await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            }

            var fileIds = sources.Where (r => r.HasAttachments).Select (r => r.Id).ToList ();
            var attachments = await _repository.GetAttachmentsAsync (fileIds, cancellationToken).ConfigureAwait (false);
            var lookup = attachments.ToLookup (a => a.MessageId);

            var created = new List<MessageRow> ();
            foreach (var chatId in chatIds) {
                foreach (var source in sources) {
                    var copies = lookup[source.Id].Select (a => new AttachmentRow {
                        FileId = a.FileId,
                        Name = a.Name,
                        Size = a.Size,
                        MimeType = a.MimeType,
                        Kind = a.Kind,
                        DurationMs = a.DurationMs,
                        Width = a.Width,
                        Height = a.Height,
                        Waveform = a.Waveform,
                        DocumentId = a.DocumentId,
                        ReadUid = a.ReadUid,
                        EditUid = a.EditUid,
                    }).ToList ();

                    var row = await _repository.InsertMessageAsync (new NewMessage {
                        ChatId = chatId,
                        AuthorId = user.Id,
                        Kind = (short)MessageKind.Text,
                        Text = source.Text ?? string.Empty,
                        Attachments = copies,
                        ForwardedFromAuthorId = source.ForwardedFromAuthorId ?? source.AuthorId,
                        ForwardedFromChatId = source.ForwardedFromChatId ?? source.ChatId,
                    }, cancellationToken).ConfigureAwait (false);

                    created.Add (row);
                    await PublishAsync ("message.created", row, user.Id, cancellationToken).ConfigureAwait (false);
                }

                // Переслать можно и чужой файл solnolix.core — аналогично sendMessage.
                var coreFileIds = sources.SelectMany (s => lookup[s.Id]).Where (a => a.DocumentId is null).Select (a => a.FileId).Distinct ().ToList ();
                if (coreFileIds.Count > 0) {
                    await ShareWithMembersAsync (user, credentials, chatId, coreFileIds, cancellationToken).ConfigureAwait (false);
                }
            }

            return await _assembler.BuildAsync (created, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> AddReactionAsync (DialogsUser user, long messageId, ReactionRequest request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (request);
            var row = await RequireLiveMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            await _repository.AddReactionAsync (new ReactionRow { MessageId = messageId, UserId = user.Id, Emoji = NormalizeEmoji (request.Emoji) }, cancellationToken).ConfigureAwait (false);
            await PublishAsync ("message.updated", row.ChatId, messageId, user.Id, cancellationToken).ConfigureAwait (false);
            return await BuildOneAsync (row, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> RemoveReactionAsync (DialogsUser user, long messageId, string emoji, CancellationToken cancellationToken)
        {
            var row = await RequireLiveMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            await _repository.RemoveReactionAsync (new ReactionRow { MessageId = messageId, UserId = user.Id, Emoji = NormalizeEmoji (emoji) }, cancellationToken).ConfigureAwait (false);
            await PublishAsync ("message.updated", row.ChatId, messageId, user.Id, cancellationToken).ConfigureAwait (false);
            return await BuildOneAsync (row, cancellationToken).ConfigureAwait (false);
        }

        public async Task<MessageDto> SetPinnedAsync (DialogsUser user, long messageId, bool pinned, CancellationToken cancellationToken)
        {
            var row = await RequireLiveMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            if (pinned) {
                await _repository.PinAsync (row.ChatId, messageId, user.Id, cancellationToken).ConfigureAwait (false);
            } else {
                await _repository.UnpinAsync (row.ChatId, messageId, cancellationToken).ConfigureAwait (false);
            }

            await PublishAsync ("message.updated", row.ChatId, messageId, user.Id, cancellationToken).ConfigureAwait (false);
            return await BuildOneAsync (row, cancellationToken).ConfigureAwait (false);
        }

        public async Task<IReadOnlyList<MessageDto>> GetPinnedAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            var ids = await _repository.GetPinnedIdsAsync (chatId, cancellationToken).ConfigureAwait (false);

            var rows = await _repository.GetMessagesByIdsAsync (ids, cancellationToken).ConfigureAwait (false);
            var byId = rows.ToDictionary (r => r.Id);
            var ordered = ids.Where (byId.ContainsKey).Select (id => byId[id]).ToList ();
            return await _assembler.BuildAsync (ordered, cancellationToken).ConfigureAwait (false);
        }

        public async Task<int> UnpinAllAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            var ids = await _repository.UnpinAllAsync (chatId, cancellationToken).ConfigureAwait (false);
            foreach (var id in ids) {
                await PublishAsync ("message.updated", chatId, id, user.Id, cancellationToken).ConfigureAwait (false);
            }

            return ids.Count;
        }

        public async Task<IReadOnlyList<SearchResultDto>> SearchAsync (DialogsUser user, string query, long? chatId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var text = query?.Trim ();
            if (string.IsNullOrEmpty (text) || text.Length < MinSearchLength) {
                return Array.Empty<SearchResultDto> ();
            }

            var found = await _repository.SearchAsync (user.Id, text, chatId, SearchLimit, cancellationToken).ConfigureAwait (false);
            var messages = await _assembler.BuildAsync (found.Select (f => f.Message).ToList (), cancellationToken).ConfigureAwait (false);

            return found.Select ((f, index) => new SearchResultDto {
                Message = messages[index],
                ChatTitle = f.Chat?.ChatTitle,
                ChatType = (ChatType)(f.Chat?.ChatType ?? 0),
            }).ToList ();
        }

        public async Task<UnreadSummaryDto> GetUnreadAsync (DialogsUser user, Ks24Credentials credentials, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var rows = await _repository.GetUnreadAsync (user.Id, cancellationToken).ConfigureAwait (false);
            var authors = await _users.GetUsersAsync (credentials, rows.Select (r => r.LastAuthorId).Distinct ().ToList (), cancellationToken).ConfigureAwait (false);
            var byId = authors.ToDictionary (u => u.Id);

            var chats = rows.Select (r => new UnreadChatDto {
                ChatId = r.ChatId,
                ChatType = (ChatType)r.ChatType,
                Title = r.Title,
                Count = r.Count,
                IsMuted = r.IsMuted,
                LastMessageId = r.LastMessageId,
                LastAuthorId = r.LastAuthorId,
                LastAuthorName = byId.TryGetValue (r.LastAuthorId, out var author) ? author.Name : null,
                LastText = MessageAssembler.Preview (r.LastText, NotificationPreviewLength),
                HasMention = r.HasMention,
            }).ToList ();

            return new UnreadSummaryDto {
                Chats = chats,
                Total = chats.Where (c => !c.IsMuted).Sum (c => c.Count),
            };
        }

        public async Task<AttachmentDto?> GetAccessibleFileAsync (DialogsUser user, long fileId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var row = await _repository.FindAccessibleAttachmentAsync (fileId, user.Id, cancellationToken).ConfigureAwait (false)
                ?? throw DialogsException.NotFound ("Файл не найден");
            return new AttachmentDto {
                FileId = row.FileId,
                Name = row.Name,
                Size = row.Size,
                MimeType = row.MimeType,
            };
        }

        public async Task<MessageDto> SendCallMessageAsync (DialogsUser user, long chatId, CallRequest call, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            await EnsureCanPostAsync (chatId, member, inThread: true, cancellationToken).ConfigureAwait (false);

            var row = await _repository.InsertMessageAsync (new NewMessage {
                ChatId = chatId,
                AuthorId = user.Id,
                Kind = (short)MessageKind.Call,
                Text = string.Empty,
            }, cancellationToken).ConfigureAwait (false);

            if (call is not null) {
                await _repository.InsertCallAsync (new CallRow {
                    MessageId = row.Id,
                    ChatId = chatId,
                    CallerId = user.Id,
                    Status = (short)CallStatus.Ringing,
                    IsVideo = call.IsVideo,
                }, cancellationToken).ConfigureAwait (false);
            }

            await PublishAsync ("message.created", row, user.Id, cancellationToken).ConfigureAwait (false);
            return await BuildOneAsync (row, cancellationToken).ConfigureAwait (false);
        }

        private static string NormalizeEmoji (string emoji)
        {
            var normalized = emoji?.Trim ();
            if (string.IsNullOrEmpty (normalized) || normalized.Length > MaxEmojiLength) {
                throw DialogsException.BadRequest ("Неверная реакция");
            }

            return normalized;
        }

        private string? NormalizeText (string text)
        {
            var normalized = text?.Trim ();
            if (string.IsNullOrEmpty (normalized)) {
                return null;
            }

            if (normalized.Length > _options.MaxMessageLength) {
                throw DialogsException.BadRequest ($"Сообщение длиннее {_options.MaxMessageLength} символов");
            }

            return normalized;
        }

        private async Task ValidateReferencesAsync (long chatId, SendMessageRequest request, CancellationToken cancellationToken)
        {
            var needed = new[] { request.ReplyToId, request.ThreadRootId }.Where (id => id is not null).Select (id => id!.Value).Distinct ().ToList ();
            if (needed.Count == 0) {
                return;
            }

            var rows = await _repository.GetMessagesByIdsAsync (needed, cancellationToken).ConfigureAwait (false);
            var byId = rows.ToDictionary (r => r.Id);

            if (request.ReplyToId is not null
                && (!byId.TryGetValue (request.ReplyToId.Value, out var reply) || reply.ChatId != chatId)) {
                throw DialogsException.BadRequest ("Сообщение для ответа не найдено");
            }

            if (request.ThreadRootId is not null
                && (!byId.TryGetValue (request.ThreadRootId.Value, out var root) || root.ChatId != chatId || root.ThreadRootId is not null || root.DeletedAt is not null)) {
                throw DialogsException.BadRequest ("Тред не найден");
            }
        }

        private async Task<List<AttachmentRow>> LoadAttachmentsAsync (Ks24Credentials credentials, IReadOnlyList<long> fileIds,
            IReadOnlyCollection<AttachmentMeta>? meta, CancellationToken cancellationToken)
        {
            var metaById = (meta ?? Array.Empty<AttachmentMeta> ())
                .Where (m => m is not null).GroupBy (m => m.FileId).ToDictionary (g => g.Key, g => g.First ());

            var result = new List<AttachmentRow> ();
            foreach (var fileId in fileIds) {
                metaById.TryGetValue (fileId, out var single);

                AttachmentRow row;
                if (single?.DocumentId is { } document and > 0) {
                    // Клиент загрузил файл как документ модуля: валидируем документ и выдаём доступ на чтение.
                    var info = await _documents.GetDocumentAsync (credentials, document, cancellationToken).ConfigureAwait (false)
                        ?? throw DialogsException.BadRequest ("Нет доступа к документу");
                    var links = await _documents.CreateLinksAsync (credentials.User.Id, info.DocumentId!.Value, cancellationToken).ConfigureAwait (false);
                    row = new AttachmentRow {
                        FileId = info.FileId,
                        Name = info.Name,
                        Size = info.Size,
                        MimeType = info.MimeType,
                        DocumentId = info.DocumentId,
                        ReadUid = links.ReadUid,
                        EditUid = links.EditUid,
                    };
                } else {
                    var file = await _solnolix.GetFileAsync (credentials, fileId, cancellationToken).ConfigureAwait (false)
                        ?? throw DialogsException.BadRequest ("Нет доступа к файлу");
                    row = new AttachmentRow {
                        FileId = fileId,
                        Name = file.Name,
                        Size = file.Size,
                        MimeType = file.MimeType,
                    };
                }

                if (metaById.TryGetValue (fileId, out var m)) {
                    ApplyMeta (row, m);
                }

                result.Add (row);
            }

            return result;
        }

        /// <summary>
        /// Проставляет вложению вид и параметры мультимедиа. Кривые значения клиента превращаются
        /// в «как файл» и «без превью», а не в 400: отправка сообщения не должна падать из-за метаданных.
        /// Длительность ограничена тремя часами, размер — 20 000 точек — чтобы чужое значение
        /// не разрасталось в ленте.
        /// </summary>
        public static void ApplyMeta (AttachmentRow row, AttachmentMeta meta)
        {
            ArgumentNullException.ThrowIfNull (row);
            ArgumentNullException.ThrowIfNull (meta);

            var isMedia = (row.MimeType ?? string.Empty).StartsWith ("audio/", StringComparison.OrdinalIgnoreCase)
                || (row.MimeType ?? string.Empty).StartsWith ("video/", StringComparison.OrdinalIgnoreCase);

            var kind = Enum.IsDefined (typeof (AttachmentKind), meta.Kind) && isMedia
                ? meta.Kind
                : AttachmentKind.File;

            row.Kind = (short)kind;
            row.DurationMs = meta.DurationMs is > 0 and <= 10_800_000 ? meta.DurationMs : null;
            row.Width = meta.Width is > 0 and <= 20_000 ? meta.Width : null;
            row.Height = meta.Height is > 0 and <= 20_000 ? meta.Height : null;

            string? waveform = kind == AttachmentKind.Voice ? meta.Waveform?.Trim ().ToLowerInvariant () : null;
            row.Waveform = string.IsNullOrEmpty (waveform) || waveform.Length > MaxTopicTitleLength
                || !waveform.All (c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'v')) ? null : waveform;
        }

        private async Task ShareWithMembersAsync (DialogsUser user, Ks24Credentials credentials, long chatId, IReadOnlyCollection<long> fileIds, CancellationToken cancellationToken)
        {
            var memberIds = (await _repository.GetMemberIdsAsync (new[] { chatId }, cancellationToken).ConfigureAwait (false))
                .Select (m => m.UserId).Where (id => id != user.Id).ToList ();

            try {
                await _solnolix.ShareFilesAsync (credentials, fileIds, memberIds, cancellationToken).ConfigureAwait (false);
            } catch (DialogsKs24Exception ex) {
                _logger.LogWarning (ex, "Диалоги: доступ к файлам сообщения в чате {ChatId} не выдан", chatId);
            }
        }

        private async Task<IReadOnlyCollection<long>> ResolveMentionsAsync (DialogsUser user, long chatId, IReadOnlyCollection<long>? requested, CancellationToken cancellationToken)
        {
            if (requested is null || requested.Count == 0) {
                return Array.Empty<long> ();
            }

            var memberIds = (await _repository.GetMemberIdsAsync (new[] { chatId }, cancellationToken).ConfigureAwait (false))
                .Select (m => m.UserId).Where (id => id != user.Id).ToHashSet ();

            // 0 = упоминание всех, только в группе и канале.
            if (requested.Contains (0L)) {
                var chat = await _repository.GetChatAsync (chatId, cancellationToken).ConfigureAwait (false);
                if (chat is not null && ChatTypes.IsShared (chat.Type)) {
                    return memberIds.ToList ();
                }
            }

            return requested.Distinct ().Where (memberIds.Contains).ToList ();
        }

        /// <summary>
        /// Батч из массового удаления и пересылки: непустой, без дублей, не больше
        /// <see cref="MaxBatchMessages"/>.
        /// </summary>
        private static List<long> BatchIds (IEnumerable<long>? source)
        {
            var ids = (source ?? Enumerable.Empty<long> ()).Where (id => id > 0).Distinct ().ToList ();
            if (ids.Count == 0) {
                throw DialogsException.BadRequest ("Не выбраны сообщения");
            }

            if (ids.Count > MaxBatchMessages) {
                throw DialogsException.BadRequest ($"Не больше {MaxBatchMessages} сообщений за раз");
            }

            return ids;
        }

        /// <summary>
        /// Свое сообщение удаляется без прав, чужое — только в канале/группе и только участнику с ролью.
        /// </summary>
        private async Task EnsureCanDeleteAsync (DialogsUser user, MessageRow row, CancellationToken cancellationToken)
        {
            if (row.AuthorId == user.Id) {
                return;
            }

            var member = await _repository.GetMemberAsync (row.ChatId, user.Id, cancellationToken).ConfigureAwait (false);
            var chat = await _repository.GetChatAsync (row.ChatId, cancellationToken).ConfigureAwait (false);
            if (chat is null || !ChatTypes.IsShared (chat.Type) || member is null || member.Role < (short)MemberRole.Admin) {
                throw DialogsException.Forbidden ("Удалить можно только своё сообщение");
            }
        }

        private async Task DeleteRowAsync (DialogsUser user, MessageRow row, CancellationToken cancellationToken)
        {
            await _repository.DeleteMessageAsync (row, cancellationToken).ConfigureAwait (false);
            await PublishAsync ("message.deleted", row.ChatId, row.Id, user.Id, cancellationToken).ConfigureAwait (false);

            if (row.ThreadRootId is not null) {
                await PublishAsync ("message.updated", row.ChatId, row.ThreadRootId.Value, user.Id, cancellationToken).ConfigureAwait (false);
            }
        }

        /// <summary>
        /// Тема форума создаётся как сообщение: оно и есть тред темы, reply_to_id NULL.
        /// Темы включаются настройкой чата.
        /// </summary>
        public async Task<MessageDto> CreateTopicAsync (DialogsUser user, long chatId, string title, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var member = await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
            var chat = await _repository.GetChatAsync (chatId, cancellationToken).ConfigureAwait (false);
            if (chat is null || !chat.IsForum) {
                throw DialogsException.BadRequest ("Темы включаются в настройках группы");
            }

            await EnsureCanPostAsync (chatId, member, inThread: false, cancellationToken).ConfigureAwait (false);

            var normalized = title?.Trim ();
            if (string.IsNullOrEmpty (normalized) || normalized.Length > MaxTopicTitleLength) {
                throw DialogsException.BadRequest ($"Название темы — от 1 до {MaxTopicTitleLength} символов");
            }

            return await DeliverAsync (new NewMessage {
                ChatId = chatId,
                AuthorId = user.Id,
                Kind = (short)MessageKind.Topic,
                Text = normalized,
            }, cancellationToken).ConfigureAwait (false);
        }

        /// <summary>
        /// Личка: запись недоступна при блокировке в любую сторону.
        /// В канале пишут только администраторы, ответы в элементах темы — любому участнику
        /// (комментарии остаются открытыми).
        /// </summary>
        private async Task EnsureCanPostAsync (long chatId, MemberRow member, bool inThread, CancellationToken cancellationToken)
        {
            var chat = await _repository.GetChatAsync (chatId, cancellationToken).ConfigureAwait (false)
                ?? throw DialogsException.NotFound ("Чат не найден");

            if (chat.Type == (short)ChatType.Channel && !inThread && member.Role < (short)MemberRole.Admin) {
                throw DialogsException.Forbidden ("В канале пишут только администраторы");
            }

            if (chat.Type != (short)ChatType.Direct) {
                return;
            }

            var counterpartId = (await _repository.GetMemberIdsAsync (new[] { chatId }, cancellationToken).ConfigureAwait (false))
                .Select (m => m.UserId).FirstOrDefault (id => id != member.UserId);
            if (counterpartId > 0 && await _people.IsBlockedEitherAsync (member.UserId, counterpartId, cancellationToken).ConfigureAwait (false)) {
                throw DialogsException.Forbidden ("Нельзя написать: пользователь заблокирован");
            }
        }

        private async Task<MemberRow> RequireMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
        {
            return await _repository.GetMemberAsync (chatId, userId, cancellationToken).ConfigureAwait (false)
                ?? throw DialogsException.NotFound ("Чат не найден");
        }

        private async Task<MessageRow> RequireMessageAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull (user);
            var rows = await _repository.GetMessagesByIdsAsync (new[] { messageId }, cancellationToken).ConfigureAwait (false);
            var row = rows.FirstOrDefault () ?? throw DialogsException.NotFound ("Сообщение не найдено");
            await RequireMemberAsync (row.ChatId, user.Id, cancellationToken).ConfigureAwait (false);
            return row;
        }

        private async Task<MessageRow> RequireLiveMessageAsync (DialogsUser user, long messageId, CancellationToken cancellationToken)
        {
            var row = await RequireMessageAsync (user, messageId, cancellationToken).ConfigureAwait (false);
            if (row.DeletedAt is not null) {
                throw DialogsException.BadRequest ("Сообщение удалено");
            }

            return row;
        }

        private async Task<MessageDto> BuildOneAsync (MessageRow row, CancellationToken cancellationToken)
        {
            var built = await _assembler.BuildAsync (new[] { row }, cancellationToken).ConfigureAwait (false);
            return built[0];
        }

        private async Task<MessageDto> BuildOneAsync (MessageRow row, long viewerId, CancellationToken cancellationToken)
        {
            var built = await _assembler.BuildAsync (new[] { row }, viewerId, cancellationToken).ConfigureAwait (false);
            return built[0];
        }

        private Task PublishAsync (string type, MessageRow row, long actorId, CancellationToken cancellationToken)
        {
            return PublishAsync (type, row.ChatId, row.Id, actorId, cancellationToken);
        }

        private Task PublishAsync (string type, long chatId, long messageId, long actorId, CancellationToken cancellationToken)
        {
            return _events.PublishAsync (new DialogEvent {
                Type = type,
                ChatId = chatId,
                MessageId = messageId,
                ActorId = actorId,
            }, cancellationToken);
        }
    }
}
