/*
 * Gives controllers typed access to the signed-in user by casting the request principal to
 * LocalClaimsPrincipal and reaching down to its UserIdentity and user record. It also hands out a
 * per-device id kept in a cookie. The two classes are the same except for their base:
 * ControllerBase for API-only controllers, and Controller where view support is also needed. Every
 * accessor returns null when the principal is not a LocalClaimsPrincipal or its identity is not a
 * UserIdentity.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
    public class BaseController : ControllerBase
    {
        protected LocalClaimsPrincipal LocalClaimsPrincipal
        {
            get => User as LocalClaimsPrincipal;
        }
        
        protected UserIdentity CurrentIdentity
        {
            get => LocalClaimsPrincipal?.CurrentIdentity as UserIdentity;
        }

        protected Contracts.Models.User CurrentUser
        {
            get => CurrentIdentity?.User;
        }

        protected long? UserId
        {
            get => CurrentIdentity?.User?.Id;
        }

        /// <summary>
        /// Reuses the device id from the request cookie. Only when that cookie is absent or empty
        /// is a new GUID made and passed to AddDeviceCookie for the given domain; the existing or
        /// new id is returned.
        /// </summary>
        protected string AddDeviceUid(string domain)
        {
            var uid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            if (string.IsNullOrEmpty(uid))
            {
                uid = System.Guid.NewGuid().ToString();
                Response.AddDeviceCookie(Request, domain, uid);
            }
            return uid;
        }
    }

    public class BaseController2 : Controller
    {
        protected LocalClaimsPrincipal LocalClaimsPrincipal
        {
            get => User as LocalClaimsPrincipal;
        }
        
        protected UserIdentity CurrentIdentity
        {
            get => LocalClaimsPrincipal?.CurrentIdentity as UserIdentity;
        }

        protected Contracts.Models.User CurrentUser
        {
            get => CurrentIdentity?.User;
        }

        protected long? UserId
        {
            get => CurrentIdentity?.User?.Id;
        }

        protected string AddDeviceUid(string domain)
        {
            var uid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            if (string.IsNullOrEmpty(uid))
            {
                uid = System.Guid.NewGuid().ToString();
                Response.AddDeviceCookie(Request, domain, uid);
            }
            return uid;
        }
    }
}
