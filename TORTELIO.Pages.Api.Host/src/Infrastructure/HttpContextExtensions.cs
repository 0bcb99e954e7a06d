using Microsoft.AspNetCore.Http;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Доступ к токену портала и пользователю запроса.
	/// </summary>
	public static class HttpContextExtensions
	{
		public const string AuthTokenCookie = "AuthToken";
		const string PrincipalKey = "R7Pages.Principal";

		/// <summary>The portal session token from the AuthToken cookie; null when absent.</summary>
		public static string GetAuthToken (this HttpContext context) => context?.Request.Cookie (AuthTokenCookie);

		public static UserPrincipal GetPagesPrincipal (this HttpContext context) => context?.Items[PrincipalKey] as UserPrincipal;

		internal static void SetPagesPrincipal (this HttpContext context, UserPrincipal principal) => context.Items[PrincipalKey] = principal;

		public static string Cookie (this HttpRequest request, string name) => request?.Cookies[name];
	}
}
