/*
 * Declares reading and saving short links for a User. ShortLinkService checks the user's right on
 * the entity for GetBy, and for Save when EntityId is positive.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Short links to entities.
    /// </summary>
    public interface IShortLinkService
    {
        ShortLink GetBy(long entityId, EntityTypes entityType, User user);

        ShortLink Save(ShortLink link, User user);
    }
}
