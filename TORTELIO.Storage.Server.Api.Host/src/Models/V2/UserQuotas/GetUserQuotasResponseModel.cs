/*
 * Returns a page of user quota models with no extra fields.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserQuotas
{
    public class GetUserQuotasResponseModel : BasePagedResponse<UserQuotaModel>
    {
    }
}
