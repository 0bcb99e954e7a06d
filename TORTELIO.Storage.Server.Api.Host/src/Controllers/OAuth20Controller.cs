/*
 * Handles browser sign-in through an external OAuth provider and also acts as a small OAuth 2.0
 * authorization server for registered client applications. Every redirect is sent as a 200 HTML
 * page whose script calls location.replace, built by formatting a URL into the shared _html
 * template. GetCode sends the browser to the provider's authorize URL, with a device id from
 * AddDeviceUid and a short-lived service-type cookie. AcceptCode turns either an auth token or a
 * provider code into a token, sets auth cookies and redirects. LoginByToken turns an access-token
 * cookie into JSON token data, and Authorize issues a code to a registered client after checking
 * its redirect URI.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using System;
using System.Net;
using System.Text.Encodings.Web;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using Exception = System.Exception;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Route("api/v1/OAuth20")]
    [ApiController]
    public class OAuth20Controller : BaseControllerV2
    {
        private readonly IAuth20Service _service;
       
        private readonly ILocalLogger _localLogger;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserAuthActivityService _userAuthActivityService;
        private readonly IClientsRepository _clientsRepository;
        private readonly IOAuth20ServerService _oAuth20ServerService;

        /// <summary>
        /// The template's only placeholder is {0}, and it has no other braces; adding literal
        /// braces would need them doubled, or string.Format would throw.
        /// </summary>
        private string _html = "<html><body><form><div></div></form><script>window.location.replace(\"{0}\"); </script></body></html>";

        public OAuth20Controller(IAuth20Service service,
            ILocalLogger localLogger,
            IMessageSettingsService messageSettingsService,
            IUserAuthActivityService userAuthActivityService,
            IClientsRepository clientsRepository,
            IOAuth20ServerService oAuth20ServerService)
        {
            _service = service;
            _localLogger = localLogger;
            _messageSettingsService = messageSettingsService;
            _userAuthActivityService = userAuthActivityService;
            _clientsRepository = clientsRepository;
            _oAuth20ServerService = oAuth20ServerService;
        }

        [HttpGet("Code")]
        public IActionResult GetCode(string type = "disk")
        {
            // The configured domain, or the default constant when unset, is the cookie domain for
            // everything this action writes.
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            var deviceUid = AddDeviceUid(domain);


            var authorizeUri = _service.GetRequestUrl(Request.Headers["Referer"], deviceUid);

            // The service type defaults to "disk"; an explicit empty value writes no cookie, and
            // the cookie expires five minutes after it is set.
            if (!string.IsNullOrEmpty(type))
            {
                Response.AddCookie(TokenResponseExtension.AuthServiceType, type, DateTime.UtcNow.AddMinutes(5), domain);
            }

            var contentResult = new ContentResult
            {
                Content = string.Format(_html, authorizeUri),
                ContentType = "text/html",
                StatusCode = (int)HttpStatusCode.OK
            };

            return contentResult;
        }

        [HttpGet("LoginByToken")]
        public IActionResult LoginByToken()
        {
            var ip = HttpContext.Request.GetIp();
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            // The OAuth access-token cookie wins, and MySchoolToken is read only when the first is
            // absent; ?? tests for null, so an empty first cookie still wins and then fails the
            // check below.
            var myschooltoken = Request.Cookies[TokenResponseExtension.OAuthAccessToken] ?? Request.Cookies[TokenResponseExtension.MySchoolToken];
            var deviceUid = AddDeviceUid(domain);

            if (!string.IsNullOrEmpty(myschooltoken))
            {
                try
                {
                    var authResult = _service.Auth(deviceUid, myschooltoken, ip);
                    // A null result and a result without a token both give 400 "Invalid token".
                    if (authResult?.Token != null)
                    {
                        // The user object is cleared before the token reaches AddAuthCookie, and
                        // the JSON reply carries only the four listed fields.
                        authResult.Token.User = null;
                        string uiCookie = Response.AddAuthCookie(authResult.Token, domain);

                        return Ok(new
                        {
                            uiCookieName = uiCookie,
                            token = authResult.Token.AuthToken,
                            expired = authResult.Token.ExpiredAt,
                            domain = authResult.Domain
                        });
                    }
                    else
                    {
                        return BadRequest("Invalid token");
                    }
                }
                catch (Exception e)
                {
                    // Any exception from authentication becomes a 400 carrying the exception
                    // message.
                    _localLogger.Error(e.Message, e);
                    return BadRequest("Cookie not found: " + e.Message);
                }
            }
            else
            {
                return BadRequest($"Cookie not found: {TokenResponseExtension.OAuthAccessToken}");
            }
        }
        /// <summary>
        /// Used by the code path of AcceptCode: the auth cookie is written for the given domain,
        /// then the page redirects to the result's RedirectUrl.
        /// </summary>
        private IActionResult MapToResult(OAuthAuthResponse result, string domain)
        {
            Response.AddAuthCookie(result.Token, domain);

            var contentResult = new ContentResult
            {
                Content = string.Format(_html, result.RedirectUrl),
                ContentType = "text/html",
                StatusCode = (int)HttpStatusCode.OK
            };

            return contentResult;
        }

        [HttpGet("Decrypt")]
        public IActionResult Decrypt()
        {
            var authkey = Request.Cookies[TokenResponseExtension.UiNameAuthCookie];
            return Ok(authkey.Decrypt());
        }

        [HttpGet("AcceptCode")]
        public IActionResult AcceptCode(string code, string session_state, string state, string authToken, string type = null)
        {
            var ip = HttpContext.Request.GetIp();
            // Without a device cookie a fresh GUID is used for this call only; it is not written
            // back as a cookie here.
            var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie] ?? Guid.NewGuid().ToString();

            // A supplied authToken takes precedence: this branch returns before any provider code
            // is exchanged.
            if (!string.IsNullOrEmpty(authToken))
            {
                var result = _service.Auth(deviceUid, authToken, ip);
                result.Token.Type = type;
                string json = result.Token.Encrypt();
                // The cookie domain gets a leading dot, so a result Domain of "x.y" gives ".x.y".
                Response.AddAuthCookieUi(result.Token, json, "." + (result.Domain));
                _localLogger.Info("Auth by token accepted; cookie issued");
                // Without a RedirectUrl the page sends the browser to "/".
                var contentResult = new ContentResult
                {
                    Content = string.Format(_html, (result.RedirectUrl ?? "/")),
                    ContentType = "text/html",
                    StatusCode = (int)HttpStatusCode.OK
                };

                return contentResult;
            }


            var myschooltoken = Request.Cookies[TokenResponseExtension.MySchoolToken];

            // session_state is preferred; state is used only when session_state is null.
            var authResult = _service.GetAuthResult(code, deviceUid, myschooltoken, session_state ?? state, ip);

            if (!string.IsNullOrEmpty(authResult.Error))
            {
                // A provider error is returned as JSON under status 200, not as an error status,
                // so callers must inspect the body.
                return new ContentResult
                {
                    StatusCode = (int)HttpStatusCode.OK,
                    Content = JsonConvert.SerializeObject(new { Error = authResult.Error })
                };
            }

            if (authResult.EtdAccessToken != null)
            {
                // The provider token's cookie lifetime comes from ExpiresIn seconds: 3600 gives an
                // expiry one hour from now.
                Response.AddCookie(TokenResponseExtension.MySchoolToken, authResult.EtdAccessToken.AccessToken,
                    DateTime.UtcNow.AddSeconds(authResult.EtdAccessToken.ExpiresIn), authResult.Domain);
            }

            // The sign-in is recorded before the auth cookie is written by MapToResult.
            _userAuthActivityService.UserAuthActivity(HttpContext, AuthActionType.AuthUser, authResult.Token.User.Id, authResult.Token.User.Login);
            return MapToResult(authResult, authResult.Domain);
        }

        [Authorize]
        [HttpGet("authorize")]
        public IActionResult Authorize([FromQuery]string client_id, string redirect_uri, string response_type, string scope, string state)
        {
            // Checks run in order: missing parameters, unknown client, then an exact,
            // case-sensitive string match of redirect_uri against the registered URL.
            if (string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(redirect_uri))
            {
                return BadRequest("Empty client_id or redirect_uri");
            }

            var application = _clientsRepository.GetByClientId(client_id);
            if (application == null)
            {
                return BadRequest("Not found application by client_id");
            }

            if (application.RedirectUrl != redirect_uri)
            {
                return BadRequest("redirect_uri doesn't match the application");
            }

            var code = _oAuth20ServerService.GetAuthorizationCode(client_id);

            // The code is stored with the signed-in user's id before the browser is redirected, so
            // a later exchange of the code can find that user.
            _clientsRepository.SaveCode(new AuthorizationCode()
            {
                Code = code,
                ClientId = client_id,
                UserId = CurrentUser.Id
            });

            // redirect_uri and state are JavaScript-encoded because they land inside a script
            // string literal; the generated code is appended as is, and a null state becomes an
            // empty value.
            var contentResult = new ContentResult
            {
                Content = string.Format(_html, JavaScriptEncoder.Default.Encode(redirect_uri) + "?code=" + code + "&state=" + JavaScriptEncoder.Default.Encode(state ?? "")),
                ContentType = "text/html",
                StatusCode = (int)HttpStatusCode.OK
            };

            return contentResult;
        }
    }
}
