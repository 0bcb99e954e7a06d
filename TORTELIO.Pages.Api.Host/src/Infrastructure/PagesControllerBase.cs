using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Exceptions;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Базовый контроллер: пользователь запроса, которого установил <see cref="PagesAuthenticationMiddleware"/>.
	/// </summary>
	[ApiController]
	public abstract class PagesControllerBase : ControllerBase
	{
		/// <summary>Null when the request carries no valid session.</summary>
		protected UserPrincipal CurrentUserOrNull => HttpContext.GetPagesPrincipal ();

		/// <summary>Routes behind <see cref="RequireUserRoleAttribute"/> always have a user; elsewhere a missing one is 401.</summary>
		protected UserPrincipal CurrentUser => CurrentUserOrNull ?? throw new ResponseStatusException (401, "Unauthorized");
	}
}
