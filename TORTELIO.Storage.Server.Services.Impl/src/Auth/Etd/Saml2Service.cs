/*
 * Serves SAML2 sign-in through the IAuth20Service contract. It hands out a fixed login path and a
 * logout URL built from the configured site URL, and turns a previously issued access token into
 * an OAuthAuthResponse. Token lookup comes from IAuthTokenService and settings from
 * IMessageSettingsService. The class keeps no state beyond these injected references, so its
 * methods need no particular call order.
 */
using System;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.Services.Entities;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Services.Impl.Auth.Etd
{
    public sealed class Saml2Service : IAuth20Service
    {
        /// <summary>
        /// Resolves an access token to its stored token and user; Auth treats a null result as an
        /// invalid token.
        /// </summary>
        readonly IAuthTokenService _authTokenService;
        readonly IMessageSettingsService _messageSettingsService;
        readonly ILogger _logger;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public Saml2Service(IAuthTokenService authTokenService,
            IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory)
        {
            _authTokenService = authTokenService;
            _logger = loggerFactory.CreateLogger<Saml2Service>();
            _messageSettingsService = messageSettingsService;
        }

        public OAuthUserInfo GetUserInfoFromToken(string token)
            => throw new NotImplementedException();

        public OAuthAccessToken GetAccessToken(string code, string state)
            => throw new NotImplementedException();

        public OAuthUserInfo GetUserInfo(string oauthToken)
            => throw new NotImplementedException();

        /// <summary>
        /// Always returns the same relative login path. The referer and deviceUid arguments are
        /// ignored.
        /// </summary>
        public string GetRequestUrl(string referer = null, string deviceUid = null)
            => "/saml2/Auth/login";

        /// <summary>
        /// Adds a slash between the site URL and the logout path only when the site URL lacks one,
        /// so a site URL of x or x/ both yield x/saml2/Auth/logout.
        /// </summary>
        public string GetLogoutUrl()
        {
            var host = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            var part = "/";
            if (host.EndsWith(part)) {
                part = string.Empty;
            }

            return host + part + "saml2/Auth/logout";
        }

        public OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, string ip)
            => throw new NotImplementedException();

        /// <summary>
        /// Validates the access token and packs the stored token and its user into the response;
        /// deviceUid and ip are not used.
        /// </summary>
        public OAuthAuthResponse Auth(string deviceUid, string accessToken, string ip)
        {
            // Проверка токена 
            var authToken = _authTokenService.GetAuthValidToken(accessToken);
            // An unknown token stops sign-in with an Unauthorized ApiException before any settings
            // are read.
            if (authToken == null) {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token");
            }

            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

            var data = _authTokenService.GetAuthValidToken(accessToken);
            // A lookup result without a token record is also rejected as Unauthorized, because the
            // response is built from its token fields.
            if (data?.Token == null) {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token");
            }

            var user = data.User;
            _logger.LogInformation(
                $"Success saml2 for user email:{user.Email};id:{user.Id}");

            // Token values are copied unchanged from the lookup result; nothing here issues or
            // refreshes a token.
            return new OAuthAuthResponse {
                Domain = domain,
                Token = new AuthTokenEntity {
                    AuthToken = data.Token.Token,
                    RefreshToken = data.Token.RefreshToken,
                    UserId = user.Id,
                    User = user,
                    ExpiredAt = data.Token.ExpiredAt
                }
            };
        }
    }
}
