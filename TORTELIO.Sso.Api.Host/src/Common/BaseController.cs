/*
 * Exposes the signed-in user to controllers by casting the request principal to
 * LocalClaimsPrincipal, its wrapped identity to UserIdentity, then reading the user and its id;
 * any failed cast or missing value yields null. BaseController2 repeats this chain for the
 * view-capable Controller base.
 */
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Sso.Api.Host.Common
{
    public class BaseController : ControllerBase
    {
        protected LocalClaimsPrincipal LocalClaimsPrincipal => User as LocalClaimsPrincipal;
        
        protected UserIdentity CurrentIdentity => LocalClaimsPrincipal?.CurrenIdentity as UserIdentity;

        protected User CurrentUser => CurrentIdentity?.User;

        protected long? UserId => CurrentIdentity?.User?.Id;
    }

    public class BaseController2 : Controller
    {
        protected LocalClaimsPrincipal LocalClaimsPrincipal => User as LocalClaimsPrincipal;
        
        protected UserIdentity CurrentIdentity => LocalClaimsPrincipal?.CurrenIdentity as UserIdentity;

        protected User CurrentUser => CurrentIdentity?.User;

        protected long? UserId => CurrentIdentity?.User?.Id;
    }
}
