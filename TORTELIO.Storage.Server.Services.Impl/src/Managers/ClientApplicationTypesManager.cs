/*
 * Passes each client application type request straight to the injected repository, with no checks
 * or changes of its own. Versions of a type are read through the same repository. The repository
 * takes the user id before the type or id, so the manager mainly reorders arguments.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Chats;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Client application types and their versions, as the repository keeps them.
    /// </summary>
    public class ClientApplicationTypesManager : IClientApplicationTypesManager
    {
        /// <summary>
        /// The only state the manager holds; it keeps nothing between calls.
        /// </summary>
        private readonly IClientApplicationTypesRepository _repository;

        public ClientApplicationTypesManager(IClientApplicationTypesRepository repository)
        {
            _repository = repository;
        }

        public ClientApplicationType Add(ClientApplicationType type, long userId)
        {
            // The repository takes the user id first, the reverse of this method's parameters.
            return _repository.Add(userId, type);
        }

        public IEnumerable<ClientApplicationType> GetTypes()
        {
            return _repository.GetTypes();
        }

        public ClientApplicationType Update(ClientApplicationType type, long userId)
        {
            return _repository.Update(userId, type);
        }

        public void Remove(ClientApplicationType type, long userId)
        {
            // Only the type's Id reaches the repository, so type must not be null and its other
            // fields are ignored.
            _repository.Remove(userId, type.Id);
        }

        public ClientApplicationType GetById(long appTypeId)
        {
            return _repository.Get(0, appTypeId);
        }

        public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
        {
            return _repository.GetAppTypeVersions(appTypeId);
        }

        public ClientApplicationTypeVersion GetCurrentVersion4AppType(long appTypeId, long userId)
        {
            // The user id goes first here as well, while the manager's own parameters take it
            // last.
            return _repository.GetCurrentVersion4AppType(userId, appTypeId);
        }

        public ClientApplicationTypeVersion GetVersionById(long versionId, long userId)
        {
            return _repository.GetVersionById(userId, versionId);
        }
    }
}
