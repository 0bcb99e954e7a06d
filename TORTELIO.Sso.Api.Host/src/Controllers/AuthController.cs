/*
 * Acts as the SAML 2.0 service-provider endpoint of the single sign-on host, built on the ITfoxtec
 * library. Login sends an AuthnRequest to the identity provider, and the assertion consumer
 * service validates the returned response, maps its claims to a local user, registers a device and
 * an auth token, then sends the browser to the configured site's auth page. The request ID travels
 * in a short-lived cookie from Login to the response check, and response IDs are kept in the
 * memory cache so a response cannot be used twice. The return URL rides in RelayState and is
 * checked for shape and host before it is passed on. Logout, LoggedOut and SingleLogout end the
 * local session and expire the token cookies, and redirects the library would send as HTTP 302 are
 * rendered as a small HTML page whose script navigates to a filtered URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TORTELIO.Sso.Api.Host.Services;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.HostBase.Helpers;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Http;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.Schemas;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;
using TORTELIO.Sso.Api.Host;
using TORTELIO.Sso.Api.Host.Filters;
using TORTELIO.Sso.Api.Host.Identity;

namespace TORTELIO.Sso.Api.Host.Controllers
{
    /// <summary>
    /// Every action is reachable without an existing login, since these endpoints are what
    /// establish or end the session; all routes sit under saml2/Auth.
    /// </summary>
    [AllowAnonymous]
    [Route("saml2/Auth")]
    public class AuthController : Controller
    {
        private const int NewEntityId = 0;
        private const string TitleClaimType = "title";
        /// <summary>
        /// RelayState key under which Login stores the return URL and GetRelayReturnUrl reads it
        /// back; both sides must use the same key.
        /// </summary>
        private const string relayStateReturnUrl = "ReturnUrl";
        /// <summary>
        /// Cookie that carries the AuthnRequest ID from SaveRequestId to
        /// ValidateInResponseToAndReplay.
        /// </summary>
        private const string RequestIdCookie = "Saml2.AuthnRequestId";
        /// <summary>
        /// Alternate claim type spellings for the mail attribute, tried in this order by
        /// GetMailClaimValue, so an earlier entry wins when several are present.
        /// </summary>
        private static readonly string[] MailClaimTypes =
        {
            "mail",
            "urn:oid:0.9.2342.19200300.100.1.3",
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress",
            "urn:oid:1.2.840.113549.1.9.1"
        };
        /// <summary>
        /// Claim types searched in order by GetNameIdentifierClaimValue; the first non-blank match
        /// is the NameID compared against mail.
        /// </summary>
        private static readonly string[] NameIdentifierClaimTypes =
        {
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
            "http://schemas.itfoxtec.com/ws/2014/02/identity/claims/saml2nameid",
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
            "nameidentifier"
        };

        private readonly ISaml2ConfigurationFactory _configurationFactory;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IAuthTokenService _authTokenService;
        private readonly IUserService _userService;
        private readonly ICustomerRepository _customerRepository;
        private readonly IUserRepository _userRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IPasswordService _passwordService;
        private readonly IUserPositionsService _userPositionsService;
        /// <summary>
        /// Holds the IDs of SAML responses already accepted, keyed per response, for the replay
        /// check.
        /// </summary>
        private readonly IMemoryCache _cache;
        private readonly ILogger _logger;

        private string BuildRedirectHtml(string url)
        {
            var safeUrl = url?.Trim();
            // A URL that still holds whitespace or control characters after trimming is dropped
            // entirely, not repaired, so it falls through to "/".
            if (safeUrl != null && safeUrl.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
                safeUrl = null;
            // A rooted path counts as relative only when its second character is not another slash
            // or backslash, so "/a" passes but "//host" and "/\host" do not.
            var isRelative = !string.IsNullOrEmpty(safeUrl)
                && safeUrl.StartsWith('/')
                && (safeUrl.Length == 1 || (safeUrl[1] != '/' && safeUrl[1] != '\\'));
            var isSafeAbsolute = Uri.TryCreate(safeUrl, UriKind.Absolute, out var absoluteUri)
                && (absoluteUri.Scheme == Uri.UriSchemeHttps || absoluteUri.Scheme == Uri.UriSchemeHttp);
            // Use "/" as safe default
            var safeRedirect = (isRelative || isSafeAbsolute) ? safeUrl : "/";
            // The chosen URL is escaped for a JavaScript string, because it lands inside the
            // quoted argument of the script in _html.
            var encodedUrl = JavaScriptEncoder.Default.Encode(safeRedirect);
            // _html is used as a format string with {0} as the single placeholder, so any literal
            // braces added to it later would have to be doubled.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, _html, encodedUrl);
        }

        /// <summary>
        /// Page template with one {0} placeholder that BuildRedirectHtml fills with the encoded
        /// URL.
        /// </summary>
        private string _html = @"<html><body><form><div></div></form><script>window.location.replace(""{0}""); </script></body></html>";

        public AuthController(
            ISaml2ConfigurationFactory configurationFactory,
            ILoggerFactory loggerFactory,
            IDeviceRepository deviceRepository,
            IAuthTokenService authTokenService,
            IUserService userService,
            ICustomerRepository customerRepository,
            IUserRepository userRepository,
            IMessageSettingsService messageSettingsService,
            IPasswordService passwordService,
            IUserPositionsService userPositionsService,
            IMemoryCache cache)
        {
            // Only the logger factory is checked here; the other dependencies are stored exactly
            // as they arrive.
            ArgumentNullException.ThrowIfNull(loggerFactory, nameof(loggerFactory));

            _logger = loggerFactory.CreateLogger("Auth");
            _configurationFactory = configurationFactory;
            _deviceRepository = deviceRepository;
            _authTokenService = authTokenService;
            _userService = userService;
            _customerRepository = customerRepository;
            _userRepository = userRepository;
            _messageSettingsService = messageSettingsService;
            _passwordService = passwordService;
            _userPositionsService = userPositionsService;
            _cache = cache;

        }

        /// <summary>
        /// Starts a login at the identity provider. Query values forceAuthn and isPassive override
        /// the configured defaults only when supplied. returnUrl is not validated here; it is
        /// checked only when it comes back through RelayState.
        /// </summary>
        [Route("Login")]
        public IActionResult Login(string returnUrl = null, bool? forceAuthn = null, bool? isPassive = null, string binding = null)
        {
            var saml2Container = _configurationFactory.Create();
            var config = saml2Container.Configuration;
            // NameID policy and requested authentication context come entirely from the
            // configuration container, so the request always asks for a single
            // AuthnContextClassRef.
            var saml2AuthnRequest = new Saml2AuthnRequest(config)
            {
                ForceAuthn = forceAuthn ?? saml2Container.ForceAuthn,
                IsPassive = isPassive ?? saml2Container.IsPassive,
                NameIdPolicy = new NameIdPolicy
                {
                    AllowCreate = saml2Container.AllowCreate,
                    Format = saml2Container.NameIDPolicyFormat
                },
                RequestedAuthnContext = new()
                {
                    Comparison = saml2Container.ComparisonTypes,
                    AuthnContextClassRef = new List<string> { saml2Container.AuthnContextClassRef }
                }
            };
            // CSRF protection: save the AuthnRequest ID in a cookie
            SaveRequestId(saml2AuthnRequest.IdAsString);

            // With no returnUrl, the app root is sent as the RelayState return target.
            var relayStateQuery = new Dictionary<string, string>
            {
                { relayStateReturnUrl, returnUrl ?? Url.Content("~/") }
            };

            // Only the exact word "post", in any letter case, selects the POST binding; every
            // other value, including null, uses the redirect binding.
            if (string.Equals(binding, "post", StringComparison.OrdinalIgnoreCase))
            {

	            var postBinding = new Saml2PostBinding();
	            postBinding.SetRelayStateQuery(relayStateQuery);
	            return postBinding.Bind(saml2AuthnRequest).ToActionResult();
            }

            var redirectBinding = new Saml2RedirectBinding();
            redirectBinding.SetRelayStateQuery(relayStateQuery);

            // The redirect binding produces a 302 to the identity provider; that result is swapped
            // for a 200 HTML page that navigates by script, and the URL goes through
            // BuildRedirectHtml's filter on the way.
            var redirectResult = redirectBinding.Bind(saml2AuthnRequest).ToActionResult();
            if (redirectResult is RedirectResult r)
            {
                return new ContentResult { Content = BuildRedirectHtml(r.Url), ContentType = "text/html", StatusCode = 200 };
            }
            return redirectResult;
        }
        /// <summary>
        /// An empty ID writes no cookie, which later makes the InResponseTo comparison skip itself.
        /// The cookie is HttpOnly, sent as Secure only when the current request is HTTPS, and
        /// expires after ten minutes, which bounds how long a login round trip may take before the
        /// strict comparison no longer applies.
        /// </summary>
        private void SaveRequestId(string requestId)
        {
            if (string.IsNullOrEmpty(requestId)) return;
            Response.Cookies.Append(RequestIdCookie, requestId, new Microsoft.AspNetCore.Http.CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                // None: the cookie must survive the cross-site IdP redirect
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None,
                Expires = DateTimeOffset.UtcNow.AddMinutes(10)
            });
        }

        private static bool IsSafeReturnUrl(string url)
        {
            var trimmed = url?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return false;
            var isRelative = trimmed.StartsWith('/') && (trimmed.Length == 1 || (trimmed[1] != '/' && trimmed[1] != '\\'));
            var isAbsolute = Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri)
                && (absoluteUri.Scheme == Uri.UriSchemeHttps || absoluteUri.Scheme == Uri.UriSchemeHttp);
            return isRelative || isAbsolute;
        }

        /// <summary>
        /// Both routes accept the identity provider's POSTed SAML response at one handler.
        /// </summary>
        [Route("acs")]
        [Route("AssertionConsumerService")]
        [HttpPost]
        public IActionResult AssertionConsumerService()
        {
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Input AssertionConsumerService");
            // The ASP.NET request is wrapped into the library's generic request type, which the
            // bindings read from.
            return GetLoginResult(Request.ToGenericHttpRequest());
        }

        /// <summary>
        /// Runs the whole login callback: read, status check, validation, ID checks, session
        /// creation, user lookup, and then the final redirect. Any failure before Auth is raised as
        /// an exception; Auth itself signals a missing or inactive user with null, which becomes
        /// 401.
        /// </summary>
        IActionResult GetLoginResult(ITfoxtec.Identity.Saml2.Http.HttpRequest request)
        {
	        var binding = new Saml2PostBinding();
	        var saml2Container = _configurationFactory.Create();
            var config = saml2Container.Configuration;
            var saml2AuthnResponse = new Saml2AuthnResponse(config);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("SAML AssertionConsumerService request received. Method={Method}", request.Method);

            // ReadSamlResponse only reads the response so its status can be reported; Unbind below
            // then reads it again with validation. A non-success status therefore fails early with
            // the status in the message.
            binding.ReadSamlResponse(request, saml2AuthnResponse);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("SAML response was read. Status={Status}", saml2AuthnResponse.Status);
            if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
            {
                throw new AuthenticationException($"SAML Response status: {saml2AuthnResponse.Status}");
            }
            binding.Unbind(request, saml2AuthnResponse);
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Unbind AssertionConsumerService");

            // Must run after Unbind, so that the InResponseTo and response ID it checks come from
            // the validated response.
            ValidateInResponseToAndReplay(saml2AuthnResponse);

            ClaimsPrincipal user;
            // The return URL is read from the same binding that was unbound, and it is null when
            // RelayState is missing, unsafe or points to an unknown host.
            var returnUrl = GetRelayReturnUrl(binding);

            // Both branches create the session from the SAML response through ClaimsTransform; the
            // first one also records which claim types arrived, without their values.
            if (HttpContext.User.Identity is { IsAuthenticated: false })
            {
                // Create the session from the SAML response
                var logs = new List<string>();
                // The transform runs inside CreateSession, so the log lines are collected into a
                // list and written once after it returns; nothing is gathered unless Information
                // logging is on.
                user = saml2AuthnResponse.CreateSession(HttpContext, claimsTransform: (claimsPrincipal) =>
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        logs.Add($"HasIdentityName:{!string.IsNullOrWhiteSpace(claimsPrincipal.Identity?.Name)}");
                        logs.Add("AuthenticationType:" + claimsPrincipal.Identity?.AuthenticationType);
                        foreach (var claim in claimsPrincipal.Claims)
                        {
                            logs.Add($"Type:{claim.Type};HasValue:{!string.IsNullOrEmpty(claim.Value)};");
                        }
                    }
                    return ClaimsTransform.Transform(claimsPrincipal);
                }).Result;
                if (_logger.IsEnabled(LogLevel.Information) && logs.Count > 0)
                    _logger.LogInformation("{Message}", string.Join(Environment.NewLine, logs));
            }
            else
            {
                // Already authenticated: replace the session with the validated SAML identity
                user = saml2AuthnResponse.CreateSession(HttpContext, claimsTransform: (claimsPrincipal) => ClaimsTransform.Transform(claimsPrincipal)).Result;
            }


            var ip = HttpContext.GetIp();

            var domain = _messageSettingsService.GetDefault(
                TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);

            // The device UID cookie ties repeated logins from one browser to the same UID; when it
            // is absent, a new GUID is issued and set on the configured cookie domain.
            var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];

            if (string.IsNullOrEmpty(deviceUid))
            {
                deviceUid = Guid.NewGuid().ToString();

                Response.AddDeviceCookie(Request, domain, deviceUid);

            }

            // The auth service type cookie picks the target site in Auth (mail, calendar or
            // admin), and any other value or no cookie leads to the default site.
            var authServiceType = Request.Cookies[TokenResponseExtension.AuthServiceType];
            var result = Auth(deviceUid, user.Claims, ip, authServiceType, saml2Container, returnUrl);

            // Auth returns null when no active user results, so the caller gets 401 without a
            // redirect.
            if (result == null)
                return StatusCode(401);

            if (result.EtdAccessToken != null)
            {
                // The access token cookie expires ExpiresIn seconds from now and is scoped to the
                // domain Auth reported.
                Response.AddCookie(
                    TokenResponseExtension.MySchoolToken,
                    result.EtdAccessToken.AccessToken,
                    DateTime.UtcNow.AddSeconds(result.EtdAccessToken.ExpiresIn),
                    result.Domain
                );
            }
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Redirect to SSO target. HasRedirectUrl={HasRedirectUrl}", !string.IsNullOrWhiteSpace(result.RedirectUrl));

            // The redirect URL carries the fresh auth token. It still passes BuildRedirectHtml, so
            // a configured site URL that is neither absolute http/https nor rooted sends the
            // browser to "/" instead.
            return new ContentResult { Content = BuildRedirectHtml(result.RedirectUrl), ContentType = "text/html", StatusCode = 200 };
        }
        /// <summary>
        /// Ties the response to the request this browser sent and refuses a response ID seen
        /// before. The request cookie is deleted whenever present, so a stored request ID can match
        /// only one response.
        /// </summary>
        void ValidateInResponseToAndReplay(Saml2AuthnResponse saml2Response)
        {
            var responseInResponseTo = saml2Response.InResponseToAsString;
            var expectedRequestId = Request.Cookies[RequestIdCookie];

            if (!string.IsNullOrEmpty(expectedRequestId))
            {
                Response.Cookies.Delete(RequestIdCookie);
            }

            // Strict validation when both values are present
            if (!string.IsNullOrEmpty(responseInResponseTo) &&
                !string.IsNullOrEmpty(expectedRequestId) &&
                !string.Equals(responseInResponseTo, expectedRequestId, StringComparison.Ordinal))
            {
                throw new AuthenticationException("SAML InResponseTo не соответствует отправленному AuthnRequest.");
            }

            // The response may arrive without the request cookie.
            // Fail-open for InResponseTo, relying on the ResponseId replay protection below.
            if (!string.IsNullOrEmpty(responseInResponseTo) &&
                string.IsNullOrEmpty(expectedRequestId) &&
                _logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning("SAML ответ содержит InResponseTo, но кука запроса отсутствует — проверка пропущена.");
            }

            // Replay protection through ResponseId
            var responseId = saml2Response.IdAsString;
            // The response ID is remembered for ten minutes. For example, posting the same
            // response twice within that window makes the second call throw, while a response
            // without an ID is never recorded.
            if (!string.IsNullOrEmpty(responseId))
            {
                var cacheKey = $"saml2:resp:{responseId}";
                if (_cache.TryGetValue(cacheKey, out object _))
                {
                    throw new AuthenticationException("Повторное использование SAML-ответа запрещено.");
                }
                _cache.Set(cacheKey, true, TimeSpan.FromMinutes(10));
            }
        }

        /// <summary>
        /// Never throws. Any error while reading RelayState is logged and treated like an absent
        /// value, and the result is either a URL that passed both the shape and host checks or
        /// null.
        /// </summary>
        string GetRelayReturnUrl(Saml2PostBinding binding)
        {
            try
            {
                var relayStateQuery = binding.GetRelayStateQuery();
                if (relayStateQuery != null &&
                    relayStateQuery.TryGetValue(relayStateReturnUrl, out var relayReturnUrl) &&
                    IsSafeReturnUrl(relayReturnUrl) &&
                    IsKnownReturnHost(relayReturnUrl))
                {
                    return relayReturnUrl;
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Не удалось прочитать RelayState.");
            }

            return null;
        }

        /// <summary>
        /// Expects a URL already accepted by IsSafeReturnUrl, so a leading "/" here always means a
        /// rooted local path. Absolute URLs pass when their host matches the current request, the
        /// configured cookie domain or one of the four configured site URLs.
        /// </summary>
        private bool IsKnownReturnHost(string url)
        {
            var trimmed = url.Trim();
            if (trimmed.StartsWith('/')) return true;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var target)) return false;
            if (string.Equals(target.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase)) return true;

            // The cookie domain is stored with or without a leading dot; trimming it lets
            // ".example.org" match both "example.org" and "app.example.org".
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain)?.Trim().TrimStart('.');
            // The "." prefix in the suffix test keeps a host such as "badexample.org" from
            // matching the domain "example.org".
            if (!string.IsNullOrEmpty(domain) &&
                (string.Equals(target.Host, domain, StringComparison.OrdinalIgnoreCase) ||
                 target.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
                return true;

            var knownUrls = new[]
            {
                _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault),
                _messageSettingsService.GetDefault(MessageKeys.MailUrl, MessageKeys.MailUrlDefault),
                _messageSettingsService.GetDefault(MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault),
                _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault)
            };
            // Only hosts are compared, so any path or port on a configured site's host is
            // accepted; settings that do not parse as absolute URLs are ignored.
            return knownUrls.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var known)
                && string.Equals(known.Host, target.Host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds or creates the local user for a claim set. For the emailAddress NameID format it
        /// delegates to the strict mail path; otherwise it maps claims through GetUserInfo and
        /// looks up by external ID, then email, then phone. Null claims throw
        /// ArgumentNullException.
        /// </summary>
        User GetUserFromToken(IEnumerable<Claim> claims, Saml2ConfigurationContainer container, string ip)
        {
            var enumerable = claims as Claim[] ?? claims?.ToArray();

            ArgumentNullException.ThrowIfNull(enumerable, nameof(enumerable));

            if (IsEmailAddressNameIdFormat(container.NameIDPolicyFormat))
            {
                return GetUserFromEmailAddressNameIdFormat(enumerable, container.CreateUser, container.NameIDPolicyFormat, ip);
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    "SSO login identifier selected. Source={IdentifierSource}, NameIdFormat={NameIdFormat}",
                    "claim-mapping",
                    container.NameIDPolicyFormat);

            var userFromClaims = enumerable.GetUserInfo();

            var user = (User)null;
            if (!string.IsNullOrWhiteSpace(userFromClaims.Contact.ExternalId))
            {
                user = _userRepository.GetExternalId(userFromClaims.Contact.ExternalId);
            }
            else
            {
                // Without an external ID claim, the email becomes the external ID, so a user
                // created below is keyed by it.
                userFromClaims.Contact.ExternalId = userFromClaims.Email;
            }

            if (user == null && !string.IsNullOrWhiteSpace(userFromClaims.Email))
            {
                user = _userRepository.GetByEmail(userFromClaims.Contact.Email);
            }

            if (user == null && !string.IsNullOrWhiteSpace(userFromClaims.Contact.PhoneNumber))
            {
                user = _userRepository.GetByPhone(userFromClaims.Contact.PhoneNumber);
            }

            // When auto-creation is off, an unknown user gets a 403 ApiException, and the warning
            // logs only which identifiers were present, not their values.
            if (user == null)
            {
                if (!container.CreateUser)
                {
                    var hasExternalId = !string.IsNullOrWhiteSpace(userFromClaims.Contact?.ExternalId);
                    var hasEmail = !string.IsNullOrWhiteSpace(userFromClaims.Contact?.Email);
                    var hasPhone = !string.IsNullOrWhiteSpace(userFromClaims.Contact?.PhoneNumber);
                    _logger.LogWarning(
                        "SSO пользователь не найден и авто-создание отключено. HasExternalId={HasExternalId} HasEmail={HasEmail} HasPhone={HasPhone} Ip={Ip}",
                        hasExternalId,
                        hasEmail,
                        hasPhone,
                        ip);
                    throw new ApiException((ApiStatusCode)HttpStatusCode.Forbidden, "Пользователь не найден, автоматическое создание отключено.");
                }

                user = CreateSsoUser(userFromClaims);
            }
            return user;
        }

        /// <summary>
        /// In emailAddress mode the mail attribute is the only identity key. It must be present and
        /// a valid email, and a NameID, when sent, must equal it; mail then overwrites the email,
        /// external ID and both login fields, so a newly created user is keyed by mail everywhere.
        /// </summary>
        User GetUserFromEmailAddressNameIdFormat(IEnumerable<Claim> claims, bool allowCreateUser, string nameIdPolicyFormat, string ip)
        {
            var claimsList = claims as Claim[] ?? claims.ToArray();
            var mail = GetMailClaimValue(claimsList);
            if (string.IsNullOrWhiteSpace(mail))
            {
                _logger.LogWarning(
                    "SSO mail attribute is required for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, Ip={Ip}",
                    "mail",
                    nameIdPolicyFormat,
                    ip);
                throw new AuthenticationException("SAML атрибут mail обязателен для NameID format emailAddress.");
            }

            if (!StringHelper.IsValidEmail(mail))
            {
                _logger.LogWarning(
                    "SSO mail attribute is invalid for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, Ip={Ip}",
                    "mail",
                    nameIdPolicyFormat,
                    ip);
                throw new AuthenticationException("SAML атрибут mail должен быть корректным email для NameID format emailAddress.");
            }

            var nameIdentifier = GetNameIdentifierClaimValue(claimsList);
            // Throws when a NameID is present but differs from mail, which stops the login before
            // any user lookup.
            ValidateEmailAddressNameId(mail, nameIdentifier, nameIdPolicyFormat, ip);

            var hasNameIdentifier = !string.IsNullOrWhiteSpace(nameIdentifier);

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    "SSO login identifier selected. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}",
                    "mail",
                    nameIdPolicyFormat,
                    hasNameIdentifier);

            var userFromClaims = claimsList.GetUserInfo();
            userFromClaims.Contact.Email = mail;
            userFromClaims.Email = mail;
            userFromClaims.Contact.ExternalId = mail;
            userFromClaims.Contact.Login = mail;
            userFromClaims.Login = mail;

            // An existing user wins over creation; allowCreateUser matters only when no lookup
            // matched.
            var user = FindUserByEmailAddressIdentifier(mail);
            if (user != null) return user;

            if (!allowCreateUser)
            {
                _logger.LogWarning(
                    "SSO пользователь не найден и авто-создание отключено. Source={IdentifierSource} Ip={Ip}",
                    "mail",
                    ip);
                throw new ApiException(
                    (ApiStatusCode)HttpStatusCode.Forbidden,
                    "Пользователь не найден, автоматическое создание отключено.");
            }

            return CreateSsoUser(userFromClaims);
        }

        User FindUserByEmailAddressIdentifier(string mail)
        {
            var user = _userRepository.GetByEmail(mail);
            if (user != null) return user;

            user = _userRepository.Get(mail);
            if (user != null) return user;

            user = _userRepository.GetExternalId(mail);
            if (user != null) return user;

            user = _userRepository.GetByContactLogin(mail);
            if (user != null) return user;

            var lowerCaseMail = mail.ToLowerInvariantLocal();
            if (string.Equals(lowerCaseMail, mail, StringComparison.Ordinal)) return null;

            return _userRepository.GetExternalId(lowerCaseMail)
                ?? _userRepository.GetByContactLogin(lowerCaseMail);
        }

        /// <summary>
        /// Fills defaults and saves a new active user. Customer comes from the "Default.Customer"
        /// setting (default 1), or the customer with the lowest Id when that one is not found.
        /// int.Parse throws if the setting is not a number.
        /// </summary>
        User CreateSsoUser(User user)
        {
            var defaultCustomerId = int.Parse(_messageSettingsService.GetDefault("Default.Customer", "1"));
            var customer = _customerRepository.Get(defaultCustomerId)
                ?? _customerRepository.All().MinBy(x => x.Id);
            if (string.IsNullOrWhiteSpace(user.Culture))
                user.Culture = CultureConst.En;
            user.CustomerId = customer.Id;

            // With no display name, the contact email is used as the name.
            if (string.IsNullOrWhiteSpace(user.Name))
                user.Name = user.Contact.Email;

            // The stored hash is an MD5 of a fresh GUID that is not kept anywhere, so the account
            // gets no password that is passed on to anyone.
            user.PasswordHash = StringHelper.GetMd5(Guid.NewGuid().ToString());
            user.Type = Storage.Server.Contracts.Chat.V2.Users.UserType.User;
            user.Status = UserStatus.Active;

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Add new SSO user. CustomerId={CustomerId}, UserType={UserType}", user.CustomerId, user.Type);

            // The same object that was passed in is saved and then returned to the caller.
            _userService.SaveUsersByAdmin(user);
            return user;
        }

        /// <summary>
        /// Copies the "title" claim (any letter case) into the user's position. Non-positive user
        /// IDs and blank titles do nothing.
        /// </summary>
        void SetPositionFromClaims(IEnumerable<Claim> claims, long userId)
        {
            if (userId <= 0) return;
            var title = claims.FirstOrDefault(x => x.Type.Equals(TitleClaimType, StringComparison.OrdinalIgnoreCase))?.Value;
            if (string.IsNullOrWhiteSpace(title)) return;
            SetUserPosition(userId, title);
        }

        /// <summary>
        /// Reads the user's first stored position. An identical title skips the write; otherwise
        /// that entry's Id is reused, or 0 when none exists, and the new title is stored.
        /// </summary>
        void SetUserPosition(long userId, string title)
        {
            var positions = _userPositionsService.GetPositions(new[] { userId });
            var list = positions?.GetValueOrDefault(userId);
            var current = list?.FirstOrDefault();
            if (current?.Position == title) return;
            _userPositionsService.UpdatePositions(
                new[] { new UserPositionItem { Id = current?.Id ?? 0, UserId = userId, Position = title } },
                userId);
        }

        /// <summary>
        /// Returns the trimmed value of the first non-blank claim, in MailClaimTypes order, or null
        /// when none is found. For example, when both "mail" and the emailaddress claim are
        /// present, "mail" wins.
        /// </summary>
        private static string GetMailClaimValue(ICollection<Claim> claims)
        {
            foreach (var claimType in MailClaimTypes)
            {
                var value = claims.FirstOrDefault(x => x.Type.Equals(claimType, StringComparison.OrdinalIgnoreCase))?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        private static string GetNameIdentifierClaimValue(ICollection<Claim> claims)
        {
            foreach (var claimType in NameIdentifierClaimTypes)
            {
                var value = claims.FirstOrDefault(x => x.Type.Equals(claimType, StringComparison.OrdinalIgnoreCase))?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Absence of a NameID is only logged and accepted. When one is present, it must equal mail
        /// after trimming, ignoring case, or an AuthenticationException is thrown.
        /// </summary>
        void ValidateEmailAddressNameId(string mail, string nameIdentifier, string nameIdPolicyFormat, string ip)
        {
            var hasNameIdentifier = !string.IsNullOrWhiteSpace(nameIdentifier);
            if (!hasNameIdentifier)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation(
                        "SSO NameID claim is absent for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}, Ip={Ip}",
                        "mail",
                        nameIdPolicyFormat,
                        false,
                        ip);
                return;
            }

            if (string.Equals(mail.Trim(), nameIdentifier.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _logger.LogWarning(
                "SSO NameID claim does not match mail for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}, Ip={Ip}",
                "mail",
                nameIdPolicyFormat,
                true,
                ip);
            throw new AuthenticationException("SAML NameID должен совпадать с атрибутом mail для NameID format emailAddress.");
        }

        /// <summary>
        /// Accepts the bare word "emailAddress" or any URN ending in ":emailAddress", ignoring
        /// case. For example "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress" is true, and
        /// null or blank input is false.
        /// </summary>
        private static bool IsEmailAddressNameIdFormat(string nameIdPolicyFormat)
        {
            if (string.IsNullOrWhiteSpace(nameIdPolicyFormat)) return false;
            if (nameIdPolicyFormat.Equals("emailAddress", StringComparison.OrdinalIgnoreCase)) return true;
            return nameIdPolicyFormat.EndsWith(":emailAddress", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the post-login redirect. It picks the target site, resolves the user, stores an
        /// optional position, saves a new device record, issues an auth token, and puts that token
        /// into the site's auth.html URL. It returns null when the user is missing or not active.
        /// </summary>
        private OAuthAuthResponse Auth(
            string deviceUid,
            IEnumerable<Claim> claims,
            string ip,
            string authServiceType,
            Saml2ConfigurationContainer container,
            string relayReturnUrl = null)
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);

            var siteUrl = default(string);
            if (!string.IsNullOrEmpty(authServiceType))
            {
                // Type names match in any letter case; unknown types leave siteUrl null so the
                // default site URL is used.
                switch (authServiceType.ToLowerInvariantLocal())
                {
                    case "mail":
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.MailUrl, MessageKeys.MailUrlDefault);
                        break;
                    case "calendar":
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault);
                        break;
                    case "admin":
                        siteUrl = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                        break;
                }
            }
            siteUrl = siteUrl ?? _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

            var claimsArr = claims as Claim[] ?? claims.ToArray();
            var claimTypes = string.Join(",", claimsArr.Select(x => x.Type));

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("SSO attributes received. AttributeTypes={AttributeTypes}", claimTypes);
            var user = GetUserFromToken(claimsArr, container, ip);
            if (user == null || user.Status != UserStatus.Active) return null;
            // A failure while saving the position is logged and does not block the login.
            try
            {
                SetPositionFromClaims(claimsArr, user.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save position from claims for user {UserId}", user.Id);
            }
            var type = "Api";
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("User found {UserId}", user.Id);
            var deviceType = type.GetAppType();
            var hash = _passwordService.GetHash(Guid.NewGuid().ToString(), "");

            // Every successful login saves a new device record under the browser's device UID,
            // with a random password hash and fixed descriptive fields.
            var device = new Storage.Server.Contracts.Models.Device
            {
                Type = deviceType,
                UserId = user.Id,
                DeviceUid = deviceUid,
                Status = DeviceStatus.Active,
                PasswordHash = hash,
                CreatedAt = DateTime.UtcNow,
                Description = "Unknown",
                DeviceModel = type,
                ClientVersion = "1.1",
                OsVersion = "empty"
            };

            device = _deviceRepository.Save(device);
            var authToken = _authTokenService.GetAuthTokenEntity(user, device, ip, "");
            var s = "/";

            if (siteUrl.EndsWith('/'))
            {
                s = "";
            }

            var redirectUrl = $"{siteUrl}{s}auth.html?{TokenResponseExtension.UiNameAuthCookie}={authToken.AuthToken}&type=saml2";

            if (!string.IsNullOrWhiteSpace(relayReturnUrl))
            {
                // Escaping keeps the return URL as one query value. For example "/docs?a=1" is
                // sent as "%2Fdocs%3Fa%3D1", so its own "?" and "=" do not split the outer query.
                redirectUrl = redirectUrl + "&ReturnUrl=" + Uri.EscapeDataString(relayReturnUrl);
            }

            return new OAuthAuthResponse
            {
                RedirectUrl = redirectUrl,
                Domain = domain,
                Token = authToken
            };
        }

        /// <summary>
        /// Ends the local session, then POST-binds a logout request to the identity provider; a
        /// caller who is not logged in just goes to the app root.
        /// </summary>
        [HttpGet("Logout")]
        public async Task<IActionResult> Logout()
        {
            if (this.User.Identity is { IsAuthenticated: false })
            {
                return Redirect(Url.Content("~/")); // no logged-in user, redirect to home
            }
            var binding = new Saml2PostBinding();
            var saml2Container = _configurationFactory.Create();
            var config = saml2Container.Configuration;

            // DeleteSession signs the user out locally before the request is bound, so the local
            // session is gone even if the identity provider never answers.
            var saml2LogoutRequest = await new Saml2LogoutRequest(config, User).DeleteSession(HttpContext).ConfigureAwait(false);


            // The NameID's SP name qualifier is set to this service's issuer before binding.
            saml2LogoutRequest.NameId.SPNameQualifier = config.Issuer;
            var result = binding.Bind(saml2LogoutRequest).ToActionResult();
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("SAML logout request prepared. HasPostContent={HasPostContent}", !string.IsNullOrWhiteSpace(binding.PostContent));
            return result;
        }

        /// <summary>
        /// Endpoint the identity provider returns to after logout. GET uses the redirect binding,
        /// and other methods use POST.
        /// </summary>
        [Route("LoggedOut")]
        public IActionResult LoggedOut()
        {
            var httpRequest = Request.ToGenericHttpRequest();

            var isGetLogout = string.Equals(httpRequest.Method, "GET", StringComparison.OrdinalIgnoreCase);

            var saml2Container = _configurationFactory.Create();
            var config = saml2Container.Configuration;
            var saml2LogoutResponse = new Saml2LogoutResponse(config);
            try
            {
                if (isGetLogout)
                {
                    var redirectBinding = new Saml2RedirectBinding();
                    redirectBinding.Unbind(httpRequest, saml2LogoutResponse);
                }
                else
                {
                    var postBinding = new Saml2PostBinding();
                    postBinding.Unbind(httpRequest, saml2LogoutResponse);
                }
            }
            catch (Exception exc)
            {
                // An unbind failure is only logged; cookies are still expired and the browser
                // still goes to the app root.
                _logger.LogError(exc, "LoggedOut unbind error: {Exception}", exc);
            }
            DeleteAllCookie();

            return Redirect(Url.Content("~/")); // go to index
        }

        /// <summary>
        /// Expires only the listed token and session cookies and always leaves the device UID
        /// cookie. Each one gets two expiring headers: Delete covers a host-only copy, and the
        /// empty Append with a past date covers a copy on the configured domain.
        /// </summary>
        private void DeleteAllCookie()
        {
            foreach (var item in Request.Cookies)
            {
                if (item.Key != TokenResponseExtension.NameDeviceUidCookie)
                    if (
                        item.Key == TokenResponseExtension.NameAuthHeader ||
                            item.Key == TokenResponseExtension.UiNameAuthCookie ||
                            item.Key == TokenResponseExtension.CsNameAuthCookie ||
                            item.Key == TokenResponseExtension.MySchoolToken ||
                            item.Key == TokenResponseExtension.OAuthAccessToken ||
                            item.Key == TokenResponseExtension.MySession
                        )
                    {
                        var option = new Microsoft.AspNetCore.Http.CookieOptions
                        {
                            Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), new TimeSpan(0)),
                            Domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain),
                            SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None
                        };
                        Response.Cookies.Delete(item.Key);
                        Response.Cookies.Append(item.Key, string.Empty, option);
                    }
            }
        }

        /// <summary>
        /// Answers a logout request started by the identity provider, replying with the same
        /// binding the request used and echoing its RelayState.
        /// </summary>
        [Route("SingleLogout")]
        public async Task<IActionResult> SingleLogout()
        {
            var saml2Container = _configurationFactory.Create();
            var config = saml2Container.Configuration;
            var logoutRequest = new Saml2LogoutRequest(config, User);
            var httpRequest = Request.ToGenericHttpRequest();
            var isRedirect = string.Equals(httpRequest.Method, "GET", StringComparison.OrdinalIgnoreCase);

            string relayState = null;
            Saml2StatusCodes status;
            try
            {
                if (isRedirect)
                {
                    var redirectBinding = new Saml2RedirectBinding();
                    redirectBinding.Unbind(httpRequest, logoutRequest);
                    relayState = redirectBinding.RelayState;
                }
                else
                {
                    var postBinding = new Saml2PostBinding();
                    postBinding.Unbind(httpRequest, logoutRequest);
                    relayState = postBinding.RelayState;
                }
                // Success is set before DeleteSession, so a failure there is still caught below
                // and turns the status into RequestDenied.
                status = Saml2StatusCodes.Success;
                await logoutRequest.DeleteSession(HttpContext).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "SingleLogout error: {Exception}", exc);
                status = Saml2StatusCodes.RequestDenied;
            }

            // InResponseTo is the ID read from the incoming logout request, which ties the reply
            // to that request.
            var saml2LogoutResponse = new Saml2LogoutResponse(config)
            {
                InResponseToAsString = logoutRequest.IdAsString,
                Status = status
            };

            IActionResult result;
            if (isRedirect)
            {
                var responseBinding = new Saml2RedirectBinding { RelayState = relayState };
                result = responseBinding.Bind(saml2LogoutResponse).ToActionResult();
            }
            else
            {
                var responseBinding = new Saml2PostBinding { RelayState = relayState };
                result = responseBinding.Bind(saml2LogoutResponse).ToActionResult();
            }

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("SAML single logout response prepared. Status={Status}", status);

            // A redirect-binding reply is delivered through the script page, the same way as in
            // Login.
            if (result is RedirectResult r)
            {
                return new ContentResult { Content = BuildRedirectHtml(r.Url), ContentType = "text/html", StatusCode = 200 };
            }
            return result;
        }

    }
}
