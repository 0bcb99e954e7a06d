/*
 * Records auth user actions and reads them back by conditions. GetList and GetListCount take the
 * same conditions, so a page and its total come from one filter.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IAuthUserActionsRepository
    {
        void Add(AuthUserAction action);

        IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request);

        int GetListCount(AuthUserActionsConditions request);
    }
}
