/*
 * Converts stored access tokens into response objects and round-trips auth token entities through
 * JSON and the Encrypt/Decrypt string extensions. It also holds the shared header, cookie and key
 * names.
 */
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Auth;

namespace TORTELIO.Storage.Server.Services.Impl
{
	public static class TokenResponseExtension
	{
		public static TokenResponse AsTokenResponse(this AccessToken token)
		{
			// A null token maps to null instead of throwing.
			if (token == null)
				return null;

			return new TokenResponse
			{
				AccessToken = token.Token,
				RefreshToken = token.RefreshToken,
				ExpiredAt = token.ExpiredAt,
				IsNewDevice = token.IsNewDevice,
			};
		}

		public static string Encrypt(this AuthTokenEntity result)
		{
			// Serializes a clone of the base type, so only the base type's shape is
			// encrypted.
			return JsonConvert.SerializeObject(result.Clone()).Encrypt();
		}

		/// <summary>
		/// Reverses Encrypt by decrypting and then deserializing; a null input or a null decryption
		/// result yields null.
		/// </summary>
		public static AuthTokenEntity GetAuthTokenEntity(this string str)
		{
			var json = str?.Decrypt();
			if (json == null)
				return null;

			return JsonConvert.DeserializeObject<AuthTokenEntity>(json);
		}

		/// <summary>
		/// These names are public, mutable static fields, so assigning one changes it for every
		/// caller in the process.
		/// </summary>
		public static string NameAuthHeader = "Authorization";
		/// <summary>
		/// Static initializers run in textual order, so this line must stay below NameAuthHeader,
		/// where it evaluates to "authorization". Moved above it, NameAuthHeader would still be
		/// null and type initialization would throw.
		/// </summary>
		public static string NameAuthHeaderLow = NameAuthHeader.ToLowerInvariant();
		public static string NameModuleHeader = "X-Module";
		public static string NameRealIpHeader = "X-Real-IP";
		public static string NameForwardedForHeader = "X-Forwarded-For";

		public static string UiNameAuthCookie = "AuthToken";
		public static string CsNameAuthCookie = "asc_auth_key";
		public static string MySchoolToken = "AuthSchoolToken";
		public static string OAuthAccessToken = "access_token";
		public static string MySession = "session-cookie";

		public static string KeyDomain = "domain";
		public static string DefaultDomain = "portal.example";
		
		public static string NameDeviceUidCookie = "_DeviceUid";
		public static string AuthServiceType = "AuthServiceType";
	}
}
