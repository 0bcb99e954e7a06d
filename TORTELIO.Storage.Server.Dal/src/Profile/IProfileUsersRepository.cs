/*
 * Contract for the profile user list. GetCount and GetList take the same ProfileUserConditions, so
 * a total and a list come from one filter.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using User = TORTELIO.Storage.Server.Contracts.Models.User;

namespace TORTELIO.Storage.Server.Dal.Profile
{
    public interface IProfileUsersRepository
    {
        int GetCount(ProfileUserConditions request);

        List<ProfileUserData> GetList(ProfileUserConditions request);
    }
}
