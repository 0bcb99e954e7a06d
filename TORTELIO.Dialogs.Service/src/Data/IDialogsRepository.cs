/*
 * Declares the data access used by the dialog service: chats and their members, per-user chat
 * state, messages with their attachments, reactions, mentions, pins, calls, search, unread counts
 * and shared media. Many of its reads take a collection of ids, so one call can cover a whole page
 * of messages or chats. Write methods take either bare ids or the row and model types from the
 * data layer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Data;

public interface IDialogsRepository
{
	Task<IReadOnlyList<ChatListRow>> GetUserChatsAsync (long userId, int limit, CancellationToken cancellationToken);

	Task<ChatListRow> GetUserChatAsync (long chatId, long userId, CancellationToken cancellationToken);

	Task<ChatRow> GetChatAsync (long chatId, CancellationToken cancellationToken);

	/// <summary>
	/// The customer id is an int here, while chat and user ids are long everywhere else in this
	/// interface.
	/// </summary>
	Task<ChatRow> FindDirectChatAsync (int customerId, string directKey, CancellationToken cancellationToken);

	Task<MemberRow> GetMemberAsync (long chatId, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This takes many chat ids at once and returns one flat list of chat and member references
	/// instead of a separate list per chat.
	/// </summary>
	Task<IReadOnlyList<ChatMemberRef>> GetMemberIdsAsync (IReadOnlyCollection<long> chatIds, CancellationToken cancellationToken);

	Task<IReadOnlyList<MemberRow>> GetMembersAsync (long chatId, CancellationToken cancellationToken);

	Task<long> CreateChatAsync (NewChat chat, CancellationToken cancellationToken);

	Task UpdateChatAsync (long chatId, string title, string description, CancellationToken cancellationToken);

	/// <summary>
	/// The nullable result leaves room for a chat that has no folder set for this user. The setter
	/// below takes a directory id and returns a long.
	/// </summary>
	Task<long?> GetChatFolderAsync (long chatId, long userId, CancellationToken cancellationToken);

	Task<long> SetChatFolderAsync (long chatId, long userId, long directoryId, CancellationToken cancellationToken);

	Task<AttachmentRow> FindDocumentAttachmentAsync (long documentId, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This returns plain tuples of document id, owner id and two uids rather than a row type.
	/// </summary>
	Task<IReadOnlyList<(long DocumentId, long OwnerId, string ReadUid, string EditUid)>> GetChatDocumentsAsync (long chatId, CancellationToken cancellationToken);

	Task UpdateDocumentLinksAsync (long documentId, string readUid, string editUid, CancellationToken cancellationToken);

	Task SetForumAsync (long chatId, bool isForum, CancellationToken cancellationToken);

	Task DeleteChatAsync (long chatId, CancellationToken cancellationToken);

	Task AddMembersAsync (long chatId, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken);

	Task RemoveMemberAsync (long chatId, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// The role is a short. The MemberRole values 0 to 2 fit in it.
	/// </summary>
	Task SetMemberRoleAsync (long chatId, long userId, short role, CancellationToken cancellationToken);

	Task UpdateMemberSettingsAsync (MemberSettings settings, CancellationToken cancellationToken);

	Task ClearHistoryAsync (long chatId, long userId, CancellationToken cancellationToken);

	/// <summary>
	/// Like SetLastReadAsync, this reports a bool instead of returning nothing, so callers can
	/// branch on the result.
	/// </summary>
	Task<bool> SetLastDeliveredAsync (long chatId, long userId, long messageId, CancellationToken cancellationToken);

	/// <summary>
	/// This is one batch call over many message ids. It yields one pair for each message and
	/// mentioned user.
	/// </summary>
	Task<IReadOnlyList<(long MessageId, long UserId)>> GetMentionsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	Task SetDraftAsync (long chatId, long userId, string text, CancellationToken cancellationToken);

	Task<bool> SetLastReadAsync (long chatId, long userId, long messageId, CancellationToken cancellationToken);

	Task<IReadOnlyList<MessageRow>> GetMessagesAsync (MessagePage page, CancellationToken cancellationToken);

	Task<IReadOnlyList<MessageRow>> GetMessagesByIdsAsync (IReadOnlyCollection<long> ids, CancellationToken cancellationToken);

	Task<MessageRow> InsertMessageAsync (NewMessage message, CancellationToken cancellationToken);

	Task UpdateMessageTextAsync (long messageId, string text, DateTime editedAt, CancellationToken cancellationToken);

	/// <summary>
	/// This takes the whole message row, not just its id.
	/// </summary>
	Task DeleteMessageAsync (MessageRow message, CancellationToken cancellationToken);

	Task<IReadOnlyList<AttachmentRow>> GetAttachmentsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	Task<AttachmentRow> FindAccessibleAttachmentAsync (long fileId, long userId, CancellationToken cancellationToken);

	Task<IReadOnlyList<AttachmentRow>> GetChatAttachmentsAsync (long chatId, CancellationToken cancellationToken);

	Task<IReadOnlyList<ReactionRow>> GetReactionsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	Task AddReactionAsync (ReactionRow reaction, CancellationToken cancellationToken);

	Task RemoveReactionAsync (ReactionRow reaction, CancellationToken cancellationToken);

	Task PinAsync (long chatId, long messageId, long userId, CancellationToken cancellationToken);

	Task UnpinAsync (long chatId, long messageId, CancellationToken cancellationToken);

	/// <summary>
	/// Unpinning everything returns a list of message ids, whereas single UnpinAsync returns
	/// nothing.
	/// </summary>
	Task<IReadOnlyList<long>> UnpinAllAsync (long chatId, CancellationToken cancellationToken);

	Task<IReadOnlyList<long>> GetPinnedIdsAsync (long chatId, CancellationToken cancellationToken);

	/// <summary>
	/// Given a set of message ids, this returns the ids among them that are pinned.
	/// </summary>
	Task<IReadOnlyList<long>> GetPinnedAmongAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	/// <summary>
	/// A null chat id leaves search unrestricted to one chat. Each hit pairs the message with a
	/// search row for its chat, and limit caps the count.
	/// </summary>
	Task<IReadOnlyList<(MessageRow Message, SearchRow Chat)>> SearchAsync (long userId, string query, long? chatId, int limit, CancellationToken cancellationToken);

	Task<IReadOnlyList<UnreadRow>> GetUnreadAsync (long userId, CancellationToken cancellationToken);

	/// <summary>
	/// This takes a DateTime named month and is separate from InsertMessageAsync, so callers invoke
	/// it on its own.
	/// </summary>
	Task EnsureMessagePartitionAsync (DateTime month, CancellationToken cancellationToken);

	Task InsertCallAsync (CallRow call, CancellationToken cancellationToken);

	Task<IReadOnlyList<CallRow>> GetCallsAsync (IReadOnlyCollection<long> messageIds, CancellationToken cancellationToken);

	/// <summary>
	/// This takes a CallTransition model and returns the resulting CallRow. Status values come from
	/// CallStatus.
	/// </summary>
	Task<CallRow> TransitionCallAsync (CallTransition transition, CancellationToken cancellationToken);

	Task<IReadOnlyList<CallRow>> GetUserCallsAsync (long userId, MediaPage page, CancellationToken cancellationToken);

	Task<MediaSummaryRow> GetMediaSummaryAsync (long chatId, long minId, CancellationToken cancellationToken);

	/// <summary>
	/// Links are not attachments, per MediaKind's own comment. They come from GetLinkMessagesAsync,
	/// which returns message rows over the same MediaPage paging.
	/// </summary>
	Task<IReadOnlyList<MediaAttachmentRow>> GetMediaAttachmentsAsync (MediaPage page, MediaKind kind, CancellationToken cancellationToken);

	Task<IReadOnlyList<MessageRow>> GetLinkMessagesAsync (MediaPage page, CancellationToken cancellationToken);
}
