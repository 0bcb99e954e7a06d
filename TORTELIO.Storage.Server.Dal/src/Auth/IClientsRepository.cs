/*
 * Auth client lookup by client id or application key, and client creation. Authorization codes are
 * saved, read and deleted, keyed by the code string.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IClientsRepository
    {
        AuthClient GetByClientId(string clientId);

        AuthClient AddClient(AuthClient client);

        void SaveCode(AuthorizationCode code);

        AuthorizationCode GetCode(string code);

        void DeleteCode(string code);

        AuthClient GetByApplicationKey(string key);
    }
}
