/*
 * Lets a controller or action run only for callers whose principal is a user or admin.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Авторизует только пользователей (<c>ROLE_USER</c>/<c>ROLE_ADMIN</c>); гостям — 403,
	/// без аутентификации — 401.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class RequireUserRoleAttribute : Attribute, IAuthorizationFilter
	{
		public void OnAuthorization(AuthorizationFilterContext context)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));
			var principal = context.HttpContext.GetPagesPrincipal();
			// A missing principal means the request is unauthenticated and gets a bare 401 with no
			// body. A principal that is neither user nor admin gets a 403 with ERR_403. Setting
			// Result stops the pipeline; leaving it null lets the request go on.
			if (principal == null)
				context.Result = new StatusCodeResult(401);
			else if (!principal.IsUserOrAdmin)
				context.Result = new ObjectResult(new ApiErrorResponse("Forbidden", "ERR_403")) { StatusCode = 403 };
		}
	}
}
