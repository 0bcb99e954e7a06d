/*
 * Takes the request context, an action type, an optional user id and a login, and returns nothing.
 */
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface IUserAuthActivityService
    {
        void UserAuthActivity(HttpContext context, AuthActionType type, long? userId, string login);
    }
}
