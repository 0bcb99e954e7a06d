/*
 * Declares batch saving of UserActionData and, for one UserActionRequest, both the matching list
 * and its count.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;

namespace TORTELIO.Storage.Server.Dal.UserActions
{
    public interface IUserActionRepository
    {
        List<UserActionData> Save(List<UserActionData> items);

        List<UserActionData> List(UserActionRequest actionRequest);

        int Count(UserActionRequest actionRequest);
    }
}
