/*
 * Exposes the calling user's favorites over HTTP: adding, removing and listing them, with the user
 * taken from the base controller's CurrentUser or CurrentIdentity. Add and the body-based Delete
 * both turn the request into an id array, where a single EntityId replaces EntityIds, and run
 * CheckRights before the repository is touched. Add then writes one user-action log entry per id,
 * carrying that entity's display name. The other delete and list endpoints log a single action
 * before calling the repository. Failures are reported by returning false, not by an error status.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.Favorites;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller, under the route api/v1/Favorites.
    /// </summary>
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class FavoritesController : BaseController
    {
        readonly IUserFavoriteRepository _favoriteRepository;
        readonly IUserActionService _actionService;

        /// <summary>
        /// Used only to check document read rights and to look up display names for the action log.
        /// </summary>
        readonly IDocumentService _documentService;
        readonly IContactRepository _contactRepository;

        public FavoritesController (
            IUserFavoriteRepository favoriteRepository,
            IUserActionService actionService,
            IDocumentService documentService,
            IContactRepository contactRepository)
        {
            _favoriteRepository = favoriteRepository;
            _actionService = actionService;
            _documentService = documentService;
            _contactRepository = contactRepository;
        }

        /// <summary>
        /// Returns false when no ids remain or the rights check fails; otherwise it stores the
        /// favorites and logs them. Example: EntityId = 5 with EntityIds = [1, 2] adds only 5.
        /// </summary>
        [HttpPost, Route ("Add")]
        public bool Add ([FromBody] UserFavoritePersistRequest request)
        {
            var identity = CurrentUser;
            var ids = request.EntityIds;
            // A single EntityId takes precedence over the EntityIds array.
            if (request.EntityId != null)
            {
                ids = new [] { request.EntityId.Value };
            }
            // An id list with no elements ends in false, and nothing is stored or logged.
            if (ids.FastAny ())
            {
                // Check rights
                var allowed = CheckRights (request, ids);
                if (!allowed)
                    return false;

                // Storing comes before logging, so log entries are only written once the
                // repository call has returned.
                _favoriteRepository.Add (ids, identity.Id, request.Type);

                SaveAddUserAction (request, ids, identity);
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Only the File and Contact types produce log entries; any other type logs nothing. Each
        /// id is logged separately with a one-element EntityIds and its own name lookup, so n ids
        /// cause n lookups and n log calls.
        /// </summary>
        void SaveAddUserAction (UserFavoritePersistRequest request, long [] ids, Contracts.Models.User currentUser) {
            var context = currentUser?.ApiContext;
            var actionType = request.Type == FavoriteTypes.File ? UserActionType.AddToFavoriteDocument :
                request.Type == FavoriteTypes.Contact ? UserActionType.AddToFavoriteContact :
                UserActionType.Unknown;
            if (actionType != UserActionType.Unknown)
                foreach (var id in ids) {
                    var addFavUserAction = new AddDeleteFavoriteUserActionJson {
                        EntityIds = new [] { id },
                        Context = context,
                        Type = request.Type,
                        Entity = request.Type == FavoriteTypes.Contact ? _contactRepository.Get (new List<long> { id })
                            .Select (x => new UserActionEntity { Id = x.Id, Name = x.FullName })
                            .FirstOrDefault () : _documentService.GetDocuments (new List<long> { id })
                                ?.Select (x => new UserActionEntity { Id = x.Id, Name = x.Name })
                            .FirstOrDefault ()
                    };
                    // The entity type passed to the log follows the favorite type: Contact, or
                    // File otherwise.
                    _actionService.LogUserActions (
                        currentUser.Id,
                        actionType,
                        addFavUserAction,
                        "Добавили в избранное", request.Type == FavoriteTypes.Contact ? EntityTypes.Contact : EntityTypes.File);
                }
        }

        /// <summary>
        /// Only the File type is checked. Read access is required on every id, and the count of
        /// readable documents must equal the id count. Example: 3 ids with 2 readable gives false.
        /// All other types pass unconditionally.
        /// </summary>
        private bool CheckRights (UserFavoritePersistRequest request, long[] ids)
        {
            var isAllowOperation = true;

            switch (request.Type)
            {
                case FavoriteTypes.File:
                    var allowDocuments = _documentService.HasRightsToDocuments (CurrentUser,
                            AccessType.Read,
                            ids.ToList ());
                    if (allowDocuments.Count != ids.Length)
                    {
                        isAllowOperation = false;
                    }
                    break;
            }

            if (!isAllowOperation)
                return false;

            return true;
        }

        /// <summary>
        /// The raw request is logged before normalisation and the rights check, so a log entry
        /// exists even when the call returns false.
        /// </summary>
        [HttpPost, Route ("Delete")]
        public bool Delete ([FromBody] UserFavoritePersistRequest request)
        {
            _actionService.LogUserActions (
                CurrentIdentity.UserId,
                UserActionType.DeleteFromFavorite,
                request,
                "Удалили из избранного");

            var ids = request.EntityIds;
            if (request.EntityId != null)
            {
                ids = new [] { request.EntityId.Value };
            }

            // Unlike Add, rights are checked here before the emptiness test.
            var allowed = CheckRights (request, ids);
            if (!allowed)
                return false;

            if (ids.FastAny ())
            {
                _favoriteRepository.Remove (ids,
                    CurrentIdentity.UserId,
                    request.Type);
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Removes the caller's favorites of every type and always returns true.
        /// </summary>
        [HttpDelete, Route ("DeleteAll")]
        public bool DeleteAll ()
        {
            _actionService.LogUserActions (
                CurrentIdentity.UserId,
                UserActionType.DeleteFromFavoriteAll,
                null,
                "Удалили все избранные элементы");
            _favoriteRepository.RemoveAll (CurrentIdentity.UserId);

            return true;
        }

        /// <summary>
        /// Shares the Delete route with the POST action but is selected by the HTTP DELETE verb. It
        /// removes all of the caller's favorites of one type.
        /// </summary>
        [HttpDelete, Route ("Delete")]
        public bool Delete (FavoriteTypes type)
        {
            _actionService.LogUserActions (
                CurrentIdentity.UserId,
                UserActionType.DeleteFromFavorite,
                type,
                $"Удалили все для типа {type}");
            _favoriteRepository.RemoveAll (CurrentIdentity.UserId, type);

            return true;
        }

        /// <summary>
        /// Logs the view, then maps each stored favorite to its data model.
        /// </summary>
        [HttpGet, Route ("")]
        public IEnumerable<UserFavoriteDataModel> Get ()
        {
            _actionService.LogUserActions (CurrentIdentity.UserId, UserActionType.ShowUserFavorite, null, "Получили список избранного");
            var data = _favoriteRepository.Get (CurrentIdentity.UserId);
            return data.Select (x => x.Map ());
        }

        [HttpGet, Route ("Get")]
        public IEnumerable<UserFavoriteDataModel> Get ([CanBeNull] FavoriteTypes type)
        {
            var queryType = type;
            // The type is logged inside an anonymous object, so the payload carries a queryType
            // property.
            _actionService.LogUserActions (CurrentIdentity.UserId, UserActionType.ShowUserFavorite, new {queryType}, $"Получили список избранного по типа {type}");
            var data = _favoriteRepository.Get (CurrentIdentity.UserId, queryType);
            return data.Select (x => x.Map ());
        }
    }

    /// <summary>
    /// Request body shared by Add and the body-based Delete.
    /// </summary>
    public sealed class UserFavoritePersistRequest
    {
        public long [] EntityIds { get; set; }

        /// <summary>
        /// When set, this replaces EntityIds with a one-element array.
        /// </summary>
        [CanBeNull]
        public long? EntityId { get; set; }
        public FavoriteTypes Type { get; set; }
    }
}
