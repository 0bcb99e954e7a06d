using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Закрывает пути модуля (страницы или формы), если модуль выключен в настройках портала: 403.
	/// Публичные пути и пути вне модулей не проверяются.
	/// </summary>
	public sealed class ModuleGuardMiddleware
	{
		readonly RequestDelegate _next;

		public ModuleGuardMiddleware (RequestDelegate next) => _next = next;

		public async Task InvokeAsync (HttpContext context, IModuleAccessService modules)
		{
			var path = context.Request.Path.Value;
			var module = PublicPaths.IsPublic (path, context.Request.Method) ? null : PublicPaths.ResolvePrivateModule (path);
			if (module is { } kind && !await modules.HasAccessAsync (kind, context.GetAuthToken (), context.RequestAborted).ConfigureAwait (false)) {
				await SpringErrorWriter.WriteAsync (context, StatusCodes.Status403Forbidden).ConfigureAwait (false);
				return;
			}

			await _next (context).ConfigureAwait (false);
		}
	}
}
