using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Проверяет cookie AuthToken у портала и кладёт пользователя в запрос. Публичные пути
	/// (<see cref="PublicPaths"/>) проходят и без сессии; остальные без неё получают 401.
	/// </summary>
	public sealed class PagesAuthenticationMiddleware
	{
		readonly RequestDelegate _next;

		public PagesAuthenticationMiddleware (RequestDelegate next) => _next = next;

		public async Task InvokeAsync (HttpContext context, IRequestAuthenticator authenticator)
		{
			var token = context.GetAuthToken ();
			if (!string.IsNullOrWhiteSpace (token)) {
				var result = await authenticator.AuthenticateAsync (new AuthRequest {
					AuthToken = token,
					DeviceUid = ReadDeviceUid (context.Request)
				}, context.RequestAborted).ConfigureAwait (false);
				if (result.IsSuccess)
					context.SetPagesPrincipal (result.Principal);
			}

			if (context.GetPagesPrincipal () == null && !PublicPaths.IsPublic (context.Request.Path.Value, context.Request.Method)) {
				await SpringErrorWriter.WriteAsync (context, StatusCodes.Status401Unauthorized).ConfigureAwait (false);
				return;
			}

			await _next (context).ConfigureAwait (false);
		}

		/// <summary>The device id cookie the portal sets ("_DeviceUid", or "DeviceUid"); null when absent.</summary>
		public static string ReadDeviceUid (HttpRequest request)
		{
			var uid = request?.Cookie ("_DeviceUid");
			return string.IsNullOrWhiteSpace (uid) ? request?.Cookie ("DeviceUid") : uid;
		}
	}
}
