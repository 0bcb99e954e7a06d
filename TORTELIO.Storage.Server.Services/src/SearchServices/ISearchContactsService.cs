/*
 * Declares contact search. It searches by request and lists an owner's contacts, optionally by
 * relation state. It also pages, removes and finds recommendations, looks up one contact by id,
 * email or phone, or a user by JID, and sends invitations.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.SearchServices.Enitites;

namespace TORTELIO.Storage.Server.Services.SearchServices
{
    /// <summary>
    /// Finds contacts and users in the contacts index and the relations of an owner.
    /// </summary>
    public interface ISearchContactsService
    {
        List<ShortContact> Search(SearchContactsServiceRequest request);

        List<ShortContact> Get(long userId);

        List<ShortContact> Get(long userId, ChatUserRelationState state);

        /// <summary>
        /// Recommendations come back as one page, in EnumerablePaging.
        /// </summary>
        EnumerablePaging<ShortContactRecommended> GetRecommended(RecommendationRequest request);

        void RemoveRecommended(long contactId, long ownerId);

        List<ShortContact> FindRecommended(long contactId, string indexName);

        ContactDetails GetContact(long id);

        ContactDetails GetContactByEmailOrPhone(string text);

        ContactDetails GetUser(string jid);

        bool InviteContact(InviteContactRequest request);
    }
}
