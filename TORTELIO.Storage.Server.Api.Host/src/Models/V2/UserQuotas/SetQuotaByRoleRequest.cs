/*
 * Holds a role id, a quota id and the IsQuotaDown flag as plain settable properties for request
 * binding.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserQuotas
{
    public class SetQuotaByRoleRequest
    {
        public long RoleId { get; set; }

        public long QuotaId { get; set; }

        public bool IsQuotaDown { get; set; }
    }
}
