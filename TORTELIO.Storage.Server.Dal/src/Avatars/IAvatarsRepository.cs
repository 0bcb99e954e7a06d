/*
 * Avatar storage contract. Add and AddRelation each return a long. Lookups go by id, external id,
 * user, contact, or id plus AvatarType, with list forms for several ids. Relations and avatars are
 * deleted through separate methods.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.V2.Users;

namespace TORTELIO.Storage.Server.Dal.Avatars
{
    public interface IAvatarsRepository
    {
        long Add(AvatarsData data);

        long AddRelation(AvatarsDataRelation data);

        void DeleteRelation(PersistAvatarEntity data);

        void DeleteAvatars(IEnumerable<long> ids);

        AvatarEntity Get(long id);

        AvatarEntity GetByExternalId(string externalId);

        AvatarEntity GetByUser(long id);

        AvatarEntity GetByContact(long id);

        AvatarEntity GetEntity(long id, AvatarType avatarType);
        IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType);
        IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType);
        IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids);
    }
}
