/*
 * Paged response type fixed to user-action view items, adding no members.
 */
using TORTELIO.Storage.Server.Services.UserActions.Entities;

namespace TORTELIO.Storage.Server.Services.Common
{
    public class GetUserActionsPagesResponse: BasePagedResponse<UserActionViewItem>
    {
    }
}
