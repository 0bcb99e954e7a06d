/*
 * Declares user-scoped add, update and remove of client application types plus reads. The reads
 * cover all types, one by id, a type's versions, its current version for a user and one version by
 * id.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IClientApplicationTypesManager
    {
        ClientApplicationType Add(ClientApplicationType type, long userId);

        IEnumerable<ClientApplicationType> GetTypes();

        ClientApplicationType Update(ClientApplicationType type, long userId);

        void Remove(ClientApplicationType type, long userId);

        ClientApplicationType GetById(long appTypeId);

        IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId);

        ClientApplicationTypeVersion GetCurrentVersion4AppType(long appTypeId, long userId);

        ClientApplicationTypeVersion GetVersionById(long versionId, long userId);
    }
}
