/*
 * Declares what a DialogsUser can do with messages: read, send, edit, delete, forward, react, pin,
 * search, list readers, media and unread counts, and reach files. Sending has two routes.
 * SendAsync takes the request in one call, while PrepareAsync builds a NewMessage that
 * DeliverAsync later takes without any user. Every method returning a single MessageDto declares
 * it nullable, so callers must handle null.
 */
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IMessageService
{
    Task<IReadOnlyList<MessageDto>> GetMessagesAsync (DialogsUser user, long chatId, MessagesQuery query, CancellationToken cancellationToken);

    Task<MessageDto?> GetMessageAsync (DialogsUser user, long messageId, CancellationToken cancellationToken);

    Task<MessageDto?> SendAsync (DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Needs Ks24Credentials like SendAsync and may return null instead of a NewMessage.
    /// </summary>
    Task<NewMessage?> PrepareAsync (DialogsUser user, Ks24Credentials credentials, long chatId, SendMessageRequest request, CancellationToken cancellationToken);

    Task<MessageDto?> CreateTopicAsync (DialogsUser user, long chatId, string? title, CancellationToken cancellationToken);

    /// <summary>
    /// Takes no DialogsUser or chat id, so the NewMessage must carry everything delivery uses.
    /// </summary>
    Task<MessageDto?> DeliverAsync (NewMessage message, CancellationToken cancellationToken);

    Task<MessageDto?> EditAsync (DialogsUser user, long messageId, EditMessageRequest request, CancellationToken cancellationToken);

    Task DeleteAsync (DialogsUser user, long messageId, CancellationToken cancellationToken);

    Task DeleteManyAsync (DialogsUser user, DeleteMessagesRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// No chat or message id is passed on its own, so the request alone names what is forwarded and
    /// where.
    /// </summary>
    Task<IReadOnlyList<MessageDto>> ForwardAsync (DialogsUser user, Ks24Credentials credentials, ForwardMessagesRequest request, CancellationToken cancellationToken);

    Task<MessageDto?> AddReactionAsync (DialogsUser user, long messageId, ReactionRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Removal names the emoji as a plain string, while adding takes a ReactionRequest.
    /// </summary>
    Task<MessageDto?> RemoveReactionAsync (DialogsUser user, long messageId, string emoji, CancellationToken cancellationToken);

    Task<MessageDto?> SetPinnedAsync (DialogsUser user, long messageId, bool pinned, CancellationToken cancellationToken);

    Task<IReadOnlyList<MessageDto>> GetPinnedAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns an int count rather than the unpinned messages.
    /// </summary>
    Task<int> UnpinAllAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// chatId is nullable, so a search need not be limited to one chat.
    /// </summary>
    Task<IReadOnlyList<SearchResultDto>> SearchAsync (DialogsUser user, string query, long? chatId, CancellationToken cancellationToken);

    Task<MessageReadersDto?> GetReadersAsync (DialogsUser user, long messageId, CancellationToken cancellationToken);

    Task<MediaSummaryDto> GetMediaSummaryAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task<IReadOnlyList<MediaItemDto>> GetMediaAsync (DialogsUser user, long chatId, MediaQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Needs Ks24Credentials and takes no chat id.
    /// </summary>
    Task<UnreadSummaryDto> GetUnreadAsync (DialogsUser user, Ks24Credentials credentials, CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by file id alone, and the result may be null.
    /// </summary>
    Task<AttachmentDto?> GetAccessibleFileAsync (DialogsUser user, long fileId, CancellationToken cancellationToken);

    /// <summary>
    /// Uses the same CallRequest type that ICallService.JoinAsync takes.
    /// </summary>
    Task<MessageDto?> SendCallMessageAsync (DialogsUser user, long chatId, CallRequest call, CancellationToken cancellationToken);
}
