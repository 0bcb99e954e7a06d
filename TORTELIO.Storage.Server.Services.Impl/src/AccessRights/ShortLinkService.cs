/*
 * Creates and reads short links. Before touching a link tied to an entity, it asks
 * SharedService.HasRights, with no access type, whether the user holds any right on it, and throws
 * NotAllow otherwise. Saving reuses a link already stored for the same Url.
 */
using System;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Short links: a random eight-character uid that stands for an address; one per address.
    /// A short link to an entity is made and read only by a user with a right on it.
    /// </summary>
    public sealed class ShortLinkService : IShortLinkService
    {
        private readonly IShortLinkRepository _shortLinkRepository;
        private readonly ISharedService _sharedService;

        public ShortLinkService(IShortLinkRepository shortLinkRepository, ISharedService sharedService)
        {
            _shortLinkRepository = shortLinkRepository;
            _sharedService = sharedService;
        }

        public ShortLink GetBy(long entityId, EntityTypes entityType, User user)
        {
            CheckRights(entityType, entityId, user);
            return _shortLinkRepository.GetBy(entityId, entityType).FirstOrDefault();
        }

        public ShortLink Save(ShortLink link, User user)
        {
            if (string.IsNullOrWhiteSpace(link.Url))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Url can not be empty");
            }

            // A link with EntityId 0 or less is saved without any rights check.
            if (link.EntityId > 0)
            {
                CheckRights(link.EntityType, link.EntityId, user);
            }

            // An existing link is returned as stored, with its own uid and UserId, not the
            // caller's.
            var existing = _shortLinkRepository.GetByUrl(link.Url);
            if (existing != null)
            {
                return existing;
            }

            // The incoming Id is ignored; the caller's object is filled in and returned.
            link.Id = 0;
            link.UserId = user.Id;
            // Each pass draws a new uid from the first eight hex digits of a Guid in N format. The
            // loop repeats while the repository's Save leaves Id at 0.
            while (link.Id == 0)
            {
                link.Uid = Guid.NewGuid().ToString("N").Substring(0, 8);
                _shortLinkRepository.Save(link);
            }

            return link;
        }

        private void CheckRights(EntityTypes entityType, long entityId, User user)
        {
            if (!_sharedService.HasRights(entityType, entityId, user))
            {
                throw new ApiException(ApiStatusCode.NotAllow, $"Can not access to {entityId}; {entityType}");
            }
        }
    }
}
