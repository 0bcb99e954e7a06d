using System;
using System.Linq;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Решение о доступе к путям: централизованный allowlist публичных путей и
	/// сопоставление непубличных путей с модулем. Корень сопоставляется вместе с "/",
	/// чтобы "/v1/pages" покрывал ТОЛЬКО "/v1/pages/...", а не "/v1/pages-evil".
	/// </summary>
	public static class PublicPaths
	{
		static readonly string[] PublicPrefixes = {
			"/oauth2/authorize", "/oauth2/authorization", "/oauth2/callback", "/error/",
			"/v1/files/download", "/v1/attachments/", "/v1/conversion/source/",
			"/actuator/health/", "/v1/public/", "/public/", "/favicon"
		};
		static readonly string[] PublicExact = { "/oauth2", "/oauth2/", "/error", "/actuator/health", "/actuator/info", "/" };

		/// <summary>
		/// Exact matches are checked before prefixes. Prefixes match any method; the remaining
		/// "/v1/files/" rule applies only to reads.
		/// </summary>
		public static bool IsPublic(string path, string method)
		{
			// A null path is treated as the root, so it counts as public through the exact list.
			if (path == null) path = "/";
			if (PublicExact.Contains(path, StringComparer.Ordinal)) return true;
			if (PublicPrefixes.Any(p => path.StartsWith(p, StringComparison.Ordinal))) return true;
			bool get = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
			// Example: GET "/v1/files/abc" is public, while GET "/v1/files/upload" and POST
			// "/v1/files/abc" are not.
			return get && path.StartsWith("/v1/files/", StringComparison.Ordinal) && !path.StartsWith("/v1/files/upload", StringComparison.Ordinal);
		}

		// Непубличный путь сопоставляется с модулем, к которому он относится; иначе — null.
		public static ModuleKind? ResolvePrivateModule(string path)
		{
			if (path == null) path = "/";
			if (Under(path, "/v1/forms")) return ModuleKind.Forms;
			if (Under(path, "/v1/pages") || Under(path, "/v1/workspaces") || Under(path, "/v1/workspaces-access") ||
				Under(path, "/v1/favorites") || Under(path, "/v1/migration")) return ModuleKind.Pages;
			return null;
		}

		/// <summary>
		/// Matching on root + "/" keeps "/v1/pages-x" from falling under "/v1/pages".
		/// "/v1/workspaces-access" still needs its own check.
		/// </summary>
		static bool Under(string path, string root) => path == root || path.StartsWith(root + "/", StringComparison.Ordinal);
	}
}
