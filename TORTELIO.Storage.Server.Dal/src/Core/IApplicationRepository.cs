/*
 * Finds an application by int id or by string key.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Core
{
    public interface IApplicationRepository
    {
        Application Find(int id);

        Application Find(string key);
    }
}
