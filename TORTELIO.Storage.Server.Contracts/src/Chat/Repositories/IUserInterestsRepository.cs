/*
 * Save returns a UserInterest; lookups go by a list of ids, by a name or by a like string, and
 * each returns a list.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IUserInterestsRepository
    {
        UserInterest Save(UserInterest item);
        List<UserInterest> Get(List<long> ids);
        List<UserInterest> Get(string name);
        List<UserInterest> GetLike(string like);
    }
}
