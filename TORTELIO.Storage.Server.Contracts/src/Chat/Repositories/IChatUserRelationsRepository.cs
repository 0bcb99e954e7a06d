/*
 * Declares storage for ChatUserRelation records between an owner and a contact: saving a list,
 * reading them by owner, contact or state, and changing a state, a hold time or a whole record.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatUserRelationsRepository
    {
        void Save(List<ChatUserRelation> items);
        List<ChatUserRelation> GetPosState(long ownerId);
        /// <summary>
        /// The GetPosState and Get overloads differ by taking one owner id or a list of them.
        /// </summary>
        List<ChatUserRelation> GetPosState(List<long> ownerIds);
        List<ChatUserRelation> Get (long ownerId);

        /// <summary>
        /// Gets relations for specified owners, contacts and states
        /// </summary>
        /// <param name="ownerIds">Owners</param>
        /// <param name="contactIds">Contacts</param>
        /// <param name="states">States</param>
        List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds, List<ChatUserRelationState> states);

        /// <summary>
        /// Gets relations for specified owners and states
        /// </summary>
        List<ChatUserRelation> Get(List<long?> ownerId, List<ChatUserRelationState> state);
        List<ChatUserRelation> GetByContact(long contactId, IEnumerable<ChatUserRelationState> states);
        ChatUserRelation Get(long ownerId, long contactId);
        void UpdateState(long ownerId, long contactId, ChatUserRelationState state);
        /// <summary>
        /// UpdateState comes in three shapes: one owner with one contact, one owner with many
        /// contacts, or many owners with one contact.
        /// </summary>
        void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state);
        void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state);
        void SetUserId(User user);
        /// <summary>
        /// holdTo is a nullable DateTime, so callers may pass null.
        /// </summary>
        void Hold(long ownerId, long contactId, DateTime? holdTo);
        void Update(ChatUserRelation chatUserRelation);
    }
}
