/*
 * Builds the short email view from a stored user email by copying its fields. IsIntegrated is
 * derived: true whenever an EmailServer is set, and false when it is null.
 */
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserInfo
{
    public static class UserEmailMappings
    {
        public static UserEmailShortInfo MapUserEmailShortInfo(this UserEmail item)
        {
            return new UserEmailShortInfo
            {
                Id = item.Id,
                Email = item.Email,
                Password = item.Password,
                UserId = item.UserId,
                EmailServer = item.EmailServer,
                IsIntegrated = item.EmailServer != null
            };
        }
    }
}
