/*
 * Declares chat operations for a DialogsUser: listing, creating, updating, deleting, leaving and
 * clearing chats; managing members, their roles and per-member settings; and read marks, delivery
 * marks, drafts and typing. The calls that create a chat, list or add members, or resolve the
 * upload folder also take Ks24Credentials.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IChatService
{
    Task<IReadOnlyList<ChatDto>> GetChatsAsync (DialogsUser user, CancellationToken cancellationToken);

    Task<ChatDto> GetChatAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike GetChatAsync and UpdateChatAsync, creation may return null, so callers must handle
    /// the case where no chat comes back.
    /// </summary>
    Task<ChatDto?> CreateChatAsync (DialogsUser user, Ks24Credentials credentials, CreateChatRequest request, CancellationToken cancellationToken);

    Task<ChatDto> UpdateChatAsync (DialogsUser user, long chatId, UpdateChatRequest request, CancellationToken cancellationToken);

    Task DeleteChatAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task LeaveChatAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Needs Ks24Credentials as well as the user, unlike RemoveMemberAsync and SetMemberRoleAsync,
    /// which name the member by user id only.
    /// </summary>
    Task<IReadOnlyList<ChatMemberDto>> GetMembersAsync (DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken);

    Task AddMembersAsync (DialogsUser user, Ks24Credentials credentials, long chatId, MembersRequest request, CancellationToken cancellationToken);

    Task RemoveMemberAsync (DialogsUser user, long chatId, long userId, CancellationToken cancellationToken);

    Task SetMemberRoleAsync (DialogsUser user, long chatId, long userId, MemberRoleRequest request, CancellationToken cancellationToken);

    Task UpdateSettingsAsync (DialogsUser user, long chatId, MemberSettingsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Needs Ks24Credentials and returns the folder as a plain long id.
    /// </summary>
    Task<long> GetUploadFolderAsync (DialogsUser user, Ks24Credentials credentials, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by document id rather than chat id, and the link may be null.
    /// </summary>
    Task<string?> GetEditLinkAsync (DialogsUser user, long documentId, CancellationToken cancellationToken);

    Task ClearHistoryAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes no chat id, so the saved chat is found or made from the user alone.
    /// </summary>
    Task<ChatDto> GetOrCreateSavedAsync (DialogsUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Takes no chat id, so the request alone names what is marked delivered.
    /// </summary>
    Task MarkDeliveredAsync (DialogsUser user, DeliveredRequest request, CancellationToken cancellationToken);

    Task SetDraftAsync (DialogsUser user, long chatId, DraftRequest request, CancellationToken cancellationToken);

    Task MarkReadAsync (DialogsUser user, long chatId, ReadRequest request, CancellationToken cancellationToken);

    Task TypingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task EnsureMemberAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);
}
