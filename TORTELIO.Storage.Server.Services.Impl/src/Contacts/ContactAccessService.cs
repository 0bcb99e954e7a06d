/*
 * Masks contact details in place before they reach the current user. The single-item and paged
 * overloads wrap the list overload. The list overload loads the user's relations and his first 100
 * recommendations, then passes them to the core overload, which decides for each item whether to
 * call Hide, HideFriendsOf or HideCompany. The same objects are returned, already altered.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Contacts;

namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// A contact shows its profile to its own user and to users who approved the relation with
    /// it. To others a hidden contact shows no profile; a private one hides its position (and, to
    /// those it is not recommended to, its company).
    /// </summary>
    public class ContactAccessService : IContactAccessService
    {
        /// <summary>
        /// Any of these states counts as an approved relation. A relation in any other state leaves
        /// the contact subject to its access type.
        /// </summary>
        private static readonly ChatUserRelationState[] ApprovedStates =
        {
            ChatUserRelationState.Approved, ChatUserRelationState.ApprovedByContactList,
            ChatUserRelationState.ApprovedBySlave, ChatUserRelationState.ApprovedByUser
        };

        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IChatUserRecommendationRepository _recommendationRepository;

        public ContactAccessService(IChatUserRelationsRepository relationsRepository, IChatUserRecommendationRepository recommendationRepository)
        {
            _relationsRepository = relationsRepository;
            _recommendationRepository = recommendationRepository;
        }

        public T CheckPermissions<T>(T details, User currentUser) where T : IHideContact
        {
            // A null item is returned as is, without calling either repository. Otherwise the item
            // is wrapped in a list so the same rules apply to it.
            if (details != null)
                CheckPermissions(new List<T> { details }, currentUser);
            return details;
        }

        public List<T> CheckPermissions<T>(List<T> details, User currentUser) where T : IHideContact
        {
            // Only one page of up to 100 recommendations is read, so a recommendation outside that
            // page does not count. A null result becomes an empty list.
            var recommendations = _recommendationRepository.Get(new GetPagingRecommendation
            {
                OwnerId = currentUser.Id,
                Paging = new QueryPaging { Offset = 0, PageSize = 100 }
            })?.Data ?? new List<ChatUserRecommendation>();
            return CheckPermissions(details, _relationsRepository.Get(currentUser.Id), recommendations, currentUser);
        }

        public List<T> CheckPermissions<T>(List<T> details, List<ChatUserRelation> relations, List<ChatUserRecommendation> recomendations, User currentUser) where T : IHideContact
        {
            // Null lists and null items are skipped. currentUser is dereferenced for each
            // remaining item.
            foreach (var item in details?.Where(x => x != null) ?? Enumerable.Empty<T>())
            {
                // The user's own contact and any contact with an approved relation are shown in
                // full, whatever their access type.
                if (item.Id == currentUser.ContactId || relations?.Any(x => x.ContactId == item.Id && ApprovedStates.Contains(x.State)) == true)
                    continue;

                // AccessType is tested as a flag set, and Hidden is tested first, so a contact
                // flagged both Hidden and Private is fully hidden.
                if ((item.AccessType & AccessTypes.Hidden) != 0)
                    item.Hide();
                else if ((item.AccessType & AccessTypes.Private) != 0)
                {
                    // For example, a private contact whose id appears in the recommendations gets
                    // HideFriendsOf, and one that does not appear gets HideCompany.
                    if (recomendations?.Any(x => x.ContactId == item.Id) == true)
                        item.HideFriendsOf();
                    else
                        item.HideCompany();
                }
            }

            return details;
        }

        public EnumerablePaging<T> CheckPermissions<T>(EnumerablePaging<T> details, User currentUser) where T : IHideContact
        {
            // Only the Data list is masked; the paging values pass through unchanged. A null page,
            // or one with null data, is returned untouched.
            if (details?.Data != null)
                CheckPermissions(details.Data, currentUser);
            return details;
        }
    }
}
