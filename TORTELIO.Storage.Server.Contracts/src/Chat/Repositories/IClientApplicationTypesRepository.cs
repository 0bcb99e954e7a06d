/*
 * Declares create, read, update and remove for ClientApplicationType records and reads of their
 * versions; every call except GetTypes and GetAppTypeVersions takes a userId first.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IClientApplicationTypesRepository
    {
        /// <summary>
        /// Add and Update both return a ClientApplicationType rather than nothing.
        /// </summary>
        ClientApplicationType Add(long userId, ClientApplicationType type);
        IEnumerable<ClientApplicationType> GetTypes();
        ClientApplicationType Get(long userId, long typeId);
        ClientApplicationType Update(long userId, ClientApplicationType type);
        void Remove(long userId, long clientApplicationTypeId);
        IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId);
        ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId);
        ClientApplicationTypeVersion GetVersionById(long userId, long versionId);
    }
}
