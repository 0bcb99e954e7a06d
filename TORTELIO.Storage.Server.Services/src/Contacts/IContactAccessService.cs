/*
 * Declares four CheckPermissions overloads for IHideContact items. They cover one item, a list, a
 * list checked against given relations and recommendations, and a paged set, each returned in the
 * shape it came in.
 */
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Contacts
{
    public interface IContactAccessService
    {
        T CheckPermissions<T>(T details, User currentUser) where T : IHideContact;
        List<T> CheckPermissions<T>(List<T> details, User currentUser) where T : IHideContact;
        List<T> CheckPermissions<T>(List<T> details, List<ChatUserRelation> relations, List<ChatUserRecommendation> recomendations, User currentUser) where T : IHideContact;
        EnumerablePaging<T> CheckPermissions<T>(EnumerablePaging<T> details, User currentUser) where T : IHideContact;
    }
}
