/*
 * SAML 2.0 service-provider endpoints. Login sends an AuthnRequest by redirect binding. The
 * assertion consumer reads the identity provider's POST response, creates the local cookie
 * session, finds the matching user or creates one if allowed, saves a new device and auth token,
 * and sends the browser to the chosen front end's auth.html with the token in the query. Logout,
 * LoggedOut and SingleLogout cover logout started from this side and from the identity provider.
 * Each action builds its configuration afresh from the factory, and redirects are turned into the
 * script page in _html.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Http;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Sso.Api.Host.Filters;
using TORTELIO.Sso.Api.Host.Identity;
using TORTELIO.Sso.Api.Host.Services;
using TORTELIO.Storage.HostBase.Helpers;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Users;
using AllowAnonymousAttribute = Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute;
using CookieOptions = Microsoft.AspNetCore.Http.CookieOptions;

namespace TORTELIO.Sso.Api.Host.Controllers
{
    /// <summary>
    /// Anonymous access applies to every action; Logout checks authentication itself.
    /// </summary>
    [AllowAnonymous]
    [Route ("saml2/Auth")]
    public class AuthController : Controller
    {
        private const int NewEntityId = 0;
        /// <summary>
        /// Upper bound on Decode's output, 1,048,576 bytes, checked before each chunk is written.
        /// </summary>
        private const int MaxDecompressedLength = 1024 * 1024;
        private const string TitleClaimType = "title";
        /// <summary>
        /// Claim types tried in this order for the user's mail, compared ignoring case; the first
        /// one with a non-blank value wins.
        /// </summary>
        private static readonly string[] MailClaimTypes =
        {
            "mail",
            "urn:oid:0.9.2342.19200300.100.1.3",
            ClaimTypes.Email,
            "urn:oid:1.2.840.113549.1.9.1"
        };
        /// <summary>
        /// Same search order for the NameID value, used only to cross-check the mail in
        /// emailAddress mode.
        /// </summary>
        private static readonly string[] NameIdentifierClaimTypes =
        {
            ClaimTypes.NameIdentifier,
            "http://schemas.itfoxtec.com/ws/2014/02/identity/claims/saml2nameid",
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
            "nameidentifier"
        };
        private readonly ISaml2ConfigurationFactory _configurationFactory;
        readonly Storage.Server.Dal.Auth.IDeviceRepository _deviceRepository;
        readonly IAuthTokenService _authTokenService;
        readonly IUserService _userService;
        readonly Storage.Server.Dal.Auth.ICustomerRepository _customerRepository;
        readonly Storage.Server.Dal.Auth.IUserRepository _userRepository;
        readonly IMessageSettingsService _messageSettingsService;
        readonly IPasswordService _passwordService;
        readonly IUserPositionsService _userPositionsService;
        readonly ILogger _logger;
        /// <summary>
        /// Relay-state key that carries the return URL through the round trip to the identity
        /// provider.
        /// </summary>
        const string relayStateReturnUrl = "ReturnUrl";

        /// <summary>
        /// {0} is the only format item, so any brace added to this template must be doubled for
        /// string.Format.
        /// </summary>
        string _html =
            @"<html><body><form><div></div></form><script>window.location.replace(""{0}""); </script></body></html>";

        public AuthController(
            ISaml2ConfigurationFactory configurationFactory,
            ILoggerFactory loggerFactory,
            Storage.Server.Dal.Auth.IDeviceRepository deviceRepository,
            IAuthTokenService authTokenService,
            IUserService userService,
            Storage.Server.Dal.Auth.ICustomerRepository customerRepository,
            Storage.Server.Dal.Auth.IUserRepository userRepository,
            IMessageSettingsService messageSettingsService,
            IPasswordService passwordService,
            IUserPositionsService userPositionsService
            )
        {
            // Only loggerFactory is null-checked here; the logger category is "Auth".
            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));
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
        }
        [Route ("Decode")]
        public IActionResult Decode(string SAMLRequest = null)
        {
            // Empty input, bad base64, and deflate data that is malformed or grows too large all
            // give 400 instead of an exception.
            if (string.IsNullOrEmpty(SAMLRequest)) return BadRequest();
            string decompressResponse;
            try {
                decompressResponse = DecompressResponse(SAMLRequest);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException) {
                return BadRequest();
            }
            return Ok(decompressResponse);
        }

        /// <summary>
        /// Base64-decodes and inflates raw DEFLATE data, as used by the redirect binding, into
        /// UTF-8 text, copying through an 81,920-byte buffer.
        /// </summary>
        private static string DecompressResponse(string value)
        {

            using (var stream = new MemoryStream(Convert.FromBase64String(value))) {
                using (var output = new MemoryStream()) {
                    using (var ds = new DeflateStream(stream, CompressionMode.Decompress)) {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = ds.Read(buffer, 0, buffer.Length)) > 0) {
                            // With 1,040,000 bytes already written, a full read of 81,920 would
                            // reach 1,121,920, so this throws before writing anything past the
                            // limit.
                            if (output.Length + read > MaxDecompressedLength)
                                throw new InvalidDataException("Decompressed data is too large.");
                            output.Write(buffer, 0, read);
                        }
                        return Encoding.UTF8.GetString(output.ToArray());
                    }
                }
            }
        }
        [Route("Login")]
        public IActionResult Login(string returnUrl = null)
        {

            var binding = new Saml2RedirectBinding();
            // The return URL, or the application root when none is given, travels in relay state
            // and comes back with the response.
            binding.SetRelayStateQuery(new Dictionary<string, string>
            {
                {relayStateReturnUrl, returnUrl ?? Url.Content("~/")}
            });

            var container = _configurationFactory.Create();
            var saml2Config = container.Configuration;


            var saml2AuthnRequest = new Saml2AuthnRequest(saml2Config)
            {
                ForceAuthn = false,
                NameIdPolicy = new NameIdPolicy
                {
                    AllowCreate = false,
                    Format = container.NameIDPolicyFormat,
                },
                RequestedAuthnContext = new RequestedAuthnContext
                {
                    Comparison = container.ComparisonTypes,
                    AuthnContextClassRef = new List<string>()
                    {
                        container.AuthnContextClassRef
                    }
                }
            };
            var redirect = binding.Bind(saml2AuthnRequest);
            var httpResponse = redirect.ToActionResult();
            // A redirect is returned as a 200 HTML page that navigates by script; any other result
            // is returned as the binding produced it.
            if (httpResponse is RedirectResult redirectResult)
            {
                var result = new ContentResult()
                {
                    Content = string.Format(CultureInfo.InvariantCulture, _html, redirectResult.Url),
                    ContentType = "text/html",
                    StatusCode = StatusCodes.Status200OK
                 };
                return result;
            }

            return httpResponse;
        }
        /// <summary>
        /// The same handler is reachable under both acs and AssertionConsumerService.
        /// </summary>
        [Route("acs")]
        [Route("AssertionConsumerService")]
        public IActionResult AssertionConsumerService()
        {
            if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Input AssertionConsumerService");
            var httpRequest = Request.ToGenericHttpRequest();
            return GetLoginResult(httpRequest);
        }

        private IActionResult GetLoginResult(ITfoxtec.Identity.Saml2.Http.HttpRequest request)
        {
            var binding = new Saml2PostBinding();
            var container = _configurationFactory.Create();
            var saml2Config = container.Configuration;

            var saml2AuthnResponse = new Saml2AuthnResponse(saml2Config);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SAML AssertionConsumerService request received. Method={Method}", request.Method);
            }

            binding.ReadSamlResponse(request, saml2AuthnResponse);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SAML response was read. Status={Status}", saml2AuthnResponse.Status);
            }

            // The status is checked before Unbind, so a failed login surfaces as
            // AuthenticationException carrying the identity provider's status.
            if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
            {
                throw new AuthenticationException( $"SAML Response status: {saml2AuthnResponse.Status}");
            }

            binding.Unbind(request, saml2AuthnResponse);

            if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Unbind AssertionConsumerService");

            var currentUser = HttpContext.User.Identity;
            ClaimsPrincipal principal;
            // For an unauthenticated caller, the claim types and whether each has a value are
            // collected and logged, never the values themselves. Both branches create the session
            // from the transformed claims and wait for it with .Result.
            if (currentUser is not null && !currentUser.IsAuthenticated)
            {
                var logs = new List<string>();
                principal = saml2AuthnResponse.CreateSession(HttpContext, (claimsPrincipal =>
                {
                    logs.Add($"HasIdentityName:{!string.IsNullOrWhiteSpace(claimsPrincipal.Identity?.Name)}");
                    logs.Add("AuthenticationType:" + claimsPrincipal.Identity?.AuthenticationType);
                    foreach (var claim in claimsPrincipal.Claims) {
                        logs.Add($"Type:{claim.Type};HasValue:{!string.IsNullOrEmpty(claim.Value)};");
                    }

                    return claimsPrincipal.Transform();
                })).Result;
                var value = string.Join(Environment.NewLine, logs);
                if (_logger.IsEnabled(LogLevel.Information)) {
                    _logger.LogInformation("{Message}", value);
                }
            }
            else {
                principal = saml2AuthnResponse.CreateSession(HttpContext, claimsPrincipal => claimsPrincipal.Transform()).Result;
            }

            var ip = HttpContext.GetIp();
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);


            // A device uid cookie is created only when missing, so later logins from the same
            // browser reuse the same device uid.
            var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            if (string.IsNullOrEmpty(deviceUid))
            {
                deviceUid = Guid.NewGuid().ToString();
                Response.AddDeviceCookie(Request, domain, deviceUid);
            }

            // The auth service type cookie selects which front end the user returns to; see Auth.
            var authServiceType = Request.Cookies[TokenResponseExtension.AuthServiceType];
            var authResult = Auth(deviceUid, principal.Claims, ip, authServiceType, container);
            // Auth gives null for a user that is missing or not enabled, which becomes 401. A user
            // who is not found while creation is disabled throws instead.
            if (authResult == default)
                return StatusCode(StatusCodes.Status401Unauthorized);

            // The token cookie expires ExpiresIn seconds from now, so 3600 means one hour, and it
            // is set on the domain returned by Auth.
            if (authResult.EtdAccessToken != null) {
                Response.AddCookie(TokenResponseExtension.MySchoolToken,
                    authResult.EtdAccessToken.AccessToken,
                    DateTime.UtcNow.AddSeconds(authResult.EtdAccessToken.ExpiresIn), authResult.Domain);
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Redirect to SSO target. HasRedirectUrl={HasRedirectUrl}", !string.IsNullOrWhiteSpace(authResult.RedirectUrl));
            }

            // Same script-redirect page as Login, aimed at the auth.html URL built by Auth.
            var result = new ContentResult()
                {
                    Content = string.Format(CultureInfo.InvariantCulture, _html, authResult.RedirectUrl),
                    ContentType = "text/html",
                    StatusCode = StatusCodes.Status200OK
                 };
                return result;
        }

        /// <summary>
        /// In emailAddress NameID mode the mail claim alone identifies the user. Otherwise
        /// GetUserInfo maps the claims and the lookup tries external id, then email, then phone,
        /// stopping at the first hit. A user without an external id is given the email as one, and
        /// that is what gets stored if the user is created. With no match the user is created only
        /// when the container allows it; otherwise ApiException AccessDenied is thrown.
        /// </summary>
        private User GetUserFromToken(IEnumerable<Claim> claims, Saml2ConfigurationContainer container, string ip)
        {
            // The claims are copied to an array once unless they already are one, and a null
            // sequence throws ArgumentNullException.
            var enumerable = claims as Claim[] ?? claims?.ToArray();
            if (enumerable == null) throw new ArgumentNullException(nameof(enumerable));

            if (IsEmailAddressNameIdFormat(container.NameIDPolicyFormat)) {
                return GetUserFromEmailAddressNameIdFormat(enumerable, container.CreateUser, container.NameIDPolicyFormat, ip);
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SSO login identifier selected. Source={IdentifierSource}, NameIdFormat={NameIdFormat}",
                    "claim-mapping", container.NameIDPolicyFormat);
            }

            var user = enumerable.GetUserInfo();
            User findUser = default;
            if (!string.IsNullOrWhiteSpace(user.Contact.ExternalId))
                findUser = _userRepository.GetExternalId(user.Contact.ExternalId);
            else user.Contact.ExternalId = user.Email;

            if (findUser == default && !string.IsNullOrWhiteSpace(user.Email))
                findUser = _userRepository.GetByEmail(user.Contact.Email);

            if(findUser == default && !string.IsNullOrWhiteSpace(user.Contact.PhoneNumber))
                findUser = _userRepository.GetByPhone(user.Contact.PhoneNumber);

            if (findUser == default)
            {
                if (!container.CreateUser)
                {
                    var hasExternalId = !string.IsNullOrWhiteSpace(user.Contact?.ExternalId);
                    var hasEmail = !string.IsNullOrWhiteSpace(user.Contact?.Email);
                    var hasPhone = !string.IsNullOrWhiteSpace(user.Contact?.PhoneNumber);
                    _logger.LogWarning("SSO пользователь не найден и авто-создание отключено. HasExternalId={HasExternalId} HasEmail={HasEmail} HasPhone={HasPhone} Ip={Ip}",
                        hasExternalId, hasEmail, hasPhone, ip);
                    throw new ApiException(ApiStatusCode.AccessDenied, "Пользователь не найден, автоматическое создание отключено.");
                }

                findUser = CreateSsoUser(user);
            }
            return findUser;
        }

        /// <summary>
        /// The mail claim is required and must pass StringHelper.IsValidEmail, and a NameID that is
        /// present must match it. The mail then replaces email, external id and login on the mapped
        /// user, so lookup and creation both use it.
        /// </summary>
        private User GetUserFromEmailAddressNameIdFormat(IEnumerable<Claim> claims, bool allowCreateUser, string nameIdPolicyFormat, string ip)
        {
            var enumerable = claims as Claim[] ?? claims.ToArray();
            var mail = GetMailClaimValue(enumerable);
            if (string.IsNullOrWhiteSpace(mail))
            {
                _logger.LogWarning("SSO mail attribute is required for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, Ip={Ip}",
                    "mail", nameIdPolicyFormat, ip);
                throw new AuthenticationException("SAML атрибут mail обязателен для NameID format emailAddress.");
            }

            if (!StringHelper.IsValidEmail(mail))
            {
                _logger.LogWarning("SSO mail attribute is invalid for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, Ip={Ip}",
                    "mail", nameIdPolicyFormat, ip);
                throw new AuthenticationException("SAML атрибут mail должен быть корректным email для NameID format emailAddress.");
            }

            var nameIdentifier = GetNameIdentifierClaimValue(enumerable);
            ValidateEmailAddressNameId(mail, nameIdentifier, nameIdPolicyFormat, ip);
            var hasNameIdentifier = !string.IsNullOrWhiteSpace(nameIdentifier);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SSO login identifier selected. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}",
                    "mail", nameIdPolicyFormat, hasNameIdentifier);
            }

            var user = enumerable.GetUserInfo();
            user.Contact.Email = mail;
            user.Email = mail;
            user.Contact.ExternalId = mail;
            user.Contact.Login = mail;
            user.Login = mail;

            var findUser = FindUserByEmailAddressIdentifier(mail);
            if (findUser != null)
            {
                return findUser;
            }

            if (!allowCreateUser)
            {
                _logger.LogWarning("SSO пользователь не найден и авто-создание отключено. Source={IdentifierSource} Ip={Ip}",
                    "mail", ip);
                throw new ApiException(ApiStatusCode.AccessDenied, "Пользователь не найден, автоматическое создание отключено.");
            }

            return CreateSsoUser(user);
        }

        /// <summary>
        /// Lookups run in order: email, then Get by the mail as given, external id and contact
        /// login. Only a mail with upper-case letters retries external id and contact login with
        /// its lower-case form. An all-lower-case mail stops after four lookups, because lowering
        /// changes nothing.
        /// </summary>
        private User FindUserByEmailAddressIdentifier(string mail)
        {
            var user = _userRepository.GetByEmail(mail);
            if (user != null) return user;

            user = _userRepository.Get(mail);
            if (user != null) return user;

            user = _userRepository.GetExternalId(mail);
            if (user != null) return user;

            user = _userRepository.GetByContactLogin(mail);
            if (user != null) return user;

            var lowerMail = mail.ToLowerInvariantLocal();
            if (string.Equals(lowerMail, mail, StringComparison.Ordinal)) return null;

            return _userRepository.GetExternalId(lowerMail) ?? _userRepository.GetByContactLogin(lowerMail);
        }

        /// <summary>
        /// The customer comes from the Default.Customer setting, default "1". An id with no
        /// customer falls back to the one with the smallest id, and a non-numeric setting makes
        /// int.Parse throw. Culture is the customer's, or En when blank, and the name defaults to
        /// the contact email. The user is saved enabled and Ordinary, with its password hash taken
        /// from a fresh GUID.
        /// </summary>
        private User CreateSsoUser(User user)
        {
            var customerId = int.Parse(_messageSettingsService.GetDefault("Default.Customer", "1"));
            var customer = _customerRepository.GetById(customerId)
                                ?? _customerRepository.GetAll().MinBy(x => x.Id);

            user.Culture = string.IsNullOrWhiteSpace(customer.Culture)
                                ? CultureConst.En
                                : customer.Culture;

            user.CustomerId = customer.Id;
            if (string.IsNullOrWhiteSpace(user.Name))
                user.Name = user.Contact.Email;

            user.PasswordHash = StringHelper.GetMd5(Guid.NewGuid().ToString());
            user.Type = Storage.Server.Contracts.Chat.V2.Users.UserType.Ordinary;
            user.Status = UserStatus.Enable;
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Add new SSO user. CustomerId={CustomerId}, UserType={UserType}", user.CustomerId, user.Type);

            _userService.SaveUsersByAdmin(user);
            return user;
        }

        private void SetPositionFromClaims(IEnumerable<Claim> claims, long userId)
        {
            // Ids of zero or below and a missing or blank title claim skip position sync; the
            // title claim type is matched ignoring case.
            if (userId <= 0) {
                return;
            }

            var title = claims.FirstOrDefault(x => x.Type.Equals(TitleClaimType, StringComparison.OrdinalIgnoreCase))?.Value;
            if (string.IsNullOrWhiteSpace(title)) {
                return;
            }

            SetUserPosition(userId, title);
        }

        private void SetUserPosition(long userId, string title)
        {
            // Only the user's first current position is compared, and nothing is written when it
            // already equals the title. Otherwise the item is saved with that position's id, or 0
            // when the user has none.
            var currentPosition = _userPositionsService.GetPositions(new[] { userId })?.GetValueOrDefault(userId)?.FirstOrDefault();
            if (string.Equals(currentPosition?.Position, title, StringComparison.Ordinal))
            {
                return;
            }

            _userPositionsService.UpdatePositions(new[]
            {
                new Storage.Server.Dal.Users.UserPositionItem
                {
                    Id = currentPosition?.Id ?? 0,
                    UserId = userId,
                    Position = title
                }
            }, userId);
        }

        /// <summary>
        /// Returns the trimmed value of the first listed type with a non-blank value, or null when
        /// there is none.
        /// </summary>
        private static string GetMailClaimValue(IEnumerable<Claim> claims)
        {
            foreach (var claimType in MailClaimTypes)
            {
                var claim = claims.FirstOrDefault(x => x.Type.Equals(claimType, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(claim?.Value))
                {
                    return claim.Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as GetMailClaimValue, over NameIdentifierClaimTypes.
        /// </summary>
        private static string GetNameIdentifierClaimValue(IEnumerable<Claim> claims)
        {
            foreach (var claimType in NameIdentifierClaimTypes)
            {
                var claim = claims.FirstOrDefault(x => x.Type.Equals(claimType, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(claim?.Value))
                {
                    return claim.Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// A missing NameID is logged at Information and accepted. A present one must equal the
        /// mail, both trimmed and compared ignoring case, or AuthenticationException is thrown.
        /// </summary>
        private void ValidateEmailAddressNameId(string mail, string nameIdentifier, string nameIdPolicyFormat, string ip)
        {
            var hasNameIdentifier = !string.IsNullOrWhiteSpace(nameIdentifier);
            if (!hasNameIdentifier)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("SSO NameID claim is absent for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}, Ip={Ip}",
                        "mail", nameIdPolicyFormat, false, ip);
                }

                return;
            }

            if (string.Equals(mail.Trim(), nameIdentifier.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _logger.LogWarning("SSO NameID claim does not match mail for NameID emailAddress mode. Source={IdentifierSource}, NameIdFormat={NameIdFormat}, HasNameIdentifier={HasNameIdentifier}, Ip={Ip}",
                "mail", nameIdPolicyFormat, true, ip);
            throw new AuthenticationException("SAML NameID должен совпадать с атрибутом mail для NameID format emailAddress.");
        }

        /// <summary>
        /// Accepts the bare word emailAddress or any format ending in ":emailAddress", ignoring
        /// case; blank means not email mode.
        /// </summary>
        private static bool IsEmailAddressNameIdFormat(string nameIdPolicyFormat)
        {
            if (string.IsNullOrWhiteSpace(nameIdPolicyFormat))
            {
                return false;
            }

            if (nameIdPolicyFormat.Equals("emailAddress", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return nameIdPolicyFormat.EndsWith(":emailAddress", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the redirect base by auth service type: mail, calendar or admin, compared
        /// lower-cased, with the site URL for a missing or unknown type. It then resolves the user.
        /// For an enabled user it syncs the position, saves a new device of the Api type, and
        /// issues an auth token that goes into the redirect URL.
        /// </summary>
        private OAuthAuthResponse Auth(
            string deviceUid,
            IEnumerable<Claim> claims,
            string ip,
            string authServiceType,
            Saml2ConfigurationContainer container)
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            string redirect = null;
            if (!string.IsNullOrEmpty(authServiceType))
            {
                switch (authServiceType.ToLowerInvariantLocal())
                {
                    case "mail":
                        redirect = _messageSettingsService.GetDefault(MessageKeys.MailUrl, MessageKeys.MailUrlDefault);
                        break;
                    case "calendar":
                        redirect = _messageSettingsService.GetDefault(MessageKeys.CalendarUrl,
                            MessageKeys.CalendarUrlDefault);
                        break;
                    case "admin":
                        redirect = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                        break;
                }
            }

            redirect = redirect ?? _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

            var claimsArray = claims as Claim[] ?? claims.ToArray();
            var attributeTypes = string.Join(",", claimsArray.Select(x => x.Type));
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SSO attributes received. AttributeTypes={AttributeTypes}", attributeTypes);
            }

            var user = GetUserFromToken(claimsArray, container, ip);
            if (user == null || user.Status != UserStatus.Enable)
            {
               return null;
            }

            // Failures while saving the position are logged and swallowed, so they never stop the
            // login.
            try
            {
                SetPositionFromClaims(claimsArray, user.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save position from claims for user {UserId}", user.Id);
            }

            const string AppTypeName = "Api";
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("User found {UserId}", user.Id);
            // A new device is saved on every login, with a password hash built from a fresh GUID
            // and an empty second argument.
            var token = _passwordService.GetHash(Guid.NewGuid().ToString(), string.Empty);
            var device = new Device
                {
                    Type = AppTypeName.GetAppType(),
                    UserId = user.Id,
                    DeviceUid = deviceUid,
                    Status = DeviceStatus.Enable,
                    PasswordHash = token,
                    CreatedAt = DateTime.UtcNow,
                    Description = "Unknown",
                    DeviceModel = AppTypeName,
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
            // save device

            device = _deviceRepository.Save(device);
            // save auth token
            var authTokenEntity = _authTokenService.GetAuthTokenEntity(user, device, ip, "");

            // A base ending in "/" gets "auth.html" appended directly, and any other base gets
            // "/auth.html". The query carries the token under the UiNameAuthCookie name, plus
            // type=saml2.
            var prefix = "/";
            if (redirect.EndsWith('/')) prefix = "";

            var returnUrl = $"{redirect}{prefix}auth.html?{TokenResponseExtension.UiNameAuthCookie}={authTokenEntity.AuthToken}&type=saml2";

            return new OAuthAuthResponse() {
                RedirectUrl = returnUrl,
                Domain = domain,
                Token = authTokenEntity
            };
        }

        [HttpGet]
        [Route("Logout")]
        public async Task<IActionResult> Logout()
        {
            var currentUser = User.Identity;
            // Unauthenticated callers go straight to the application root. For others, the local
            // session is deleted first, then the request's NameID gets the issuer as
            // SPNameQualifier, and the logout request is bound for POST.
            if (currentUser is not null && !currentUser.IsAuthenticated)
            {
                return Redirect(Url.Content("~/"));
            }

            var binding = new Saml2PostBinding();
            var container = _configurationFactory.Create();
            var config = container.Configuration;
            var saml2LogoutRequest = await new Saml2LogoutRequest(config, User).DeleteSession(HttpContext).ConfigureAwait(false);
            saml2LogoutRequest.NameId.SPNameQualifier = config.Issuer;
            var binder = binding.Bind(saml2LogoutRequest);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SAML logout request prepared. HasPostContent={HasPostContent}",
                    !string.IsNullOrWhiteSpace(binding.PostContent));
            }

            return binder.ToActionResult();
        }

        [Route("LoggedOut")]
        public IActionResult LoggedOut()
        {
            var binding = new Saml2PostBinding();
            var httpRequest = Request.ToGenericHttpRequest();
            var container = _configurationFactory.Create();
            var saml2Config = container.Configuration;




            // Only the form keys are logged, never their values, and only when Information logging
            // is on.
            if (httpRequest?.Form?.AllKeys != null && _logger.IsEnabled(LogLevel.Information)) {
                
                foreach (var allKey in httpRequest.Form?.AllKeys) {
                    if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Key:{FormAllKey}", allKey);
                }
                
            }

            // read saml2 logout response
            var saml2LogoutResponse = new Saml2LogoutResponse(saml2Config);


            // The identity provider's logout response is read before the auth cookies are cleared
            // and the browser is sent to the application root.
            binding.Unbind(httpRequest, saml2LogoutResponse);

            DeleteAllCookie();

            return Redirect(Url.Content("~/"));
        }

        private void DeleteAllCookie()
        {
            // Only the listed auth cookies are cleared; the device uid cookie and every other
            // cookie stay. Each one is deleted and also re-set empty with an expiry a day in the
            // past, on the configured domain with SameSite None, so a copy set for that domain is
            // removed as well.
            foreach (var item in Request.Cookies) {
                if (item.Key == TokenResponseExtension.NameDeviceUidCookie)  continue;
                if (item.Key != TokenResponseExtension.NameAuthHeader &&
                    item.Key != TokenResponseExtension.UiNameAuthCookie &&
                    item.Key != TokenResponseExtension.CsNameAuthCookie &&
                    item.Key != TokenResponseExtension.MySchoolToken &&
                    item.Key != TokenResponseExtension.OAuthAccessToken &&
                    item.Key != TokenResponseExtension.MySession) continue;
                var options = new CookieOptions {
                    Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), new TimeSpan(0L)),
                    Domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain),
                    SameSite = SameSiteMode.None
                };
                Response.Cookies.Delete(item.Key);
                Response.Cookies.Append(item.Key, string.Empty, options);
            }
        }

        /// <summary>
        /// https://developer.tec-ids.com/IdentityProvider/Server/SingleLogout.html
        /// </summary>
        [Route("SingleLogout")]
        public async Task<IActionResult> SingleLogout()
        {
            // Handles a logout started by the identity provider. The answer echoes the request id
            // and relay state, with Success when the request unbinds and the session is deleted,
            // or RequestDenied after any exception.
            var container = _configurationFactory.Create();
            var config = container.Configuration;
            var logoutRequest = new Saml2LogoutRequest(config, User);

            var binding = new Saml2PostBinding();
            Saml2StatusCodes status;
            try {
                var httpRequest = HttpRequestExtensions.ToGenericHttpRequest(Request);
                binding.Unbind(httpRequest, logoutRequest);

                // Success is set before DeleteSession, so an exception while deleting switches it
                // to RequestDenied in the catch.
                status = Saml2StatusCodes.Success;
                await logoutRequest.DeleteSession(HttpContext).ConfigureAwait(false);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "SingleLogout error: {Exception}", ex);
                status = Saml2StatusCodes.RequestDenied;
            }

            var responseBinding = new Saml2PostBinding();
            responseBinding.RelayState = binding.RelayState;
            var saml2LogoutResponse = new Saml2LogoutResponse(config)
            {
                InResponseToAsString = logoutRequest.IdAsString,
                Status = status
            };
            var responsebinder = responseBinding.Bind(saml2LogoutResponse);
            var httpResponse = responsebinder.ToActionResult();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("SAML single logout response prepared. HasPostContent={HasPostContent}",
                    !string.IsNullOrWhiteSpace(responsebinder.PostContent));
            }

            // As in Login, a redirect becomes the script page, though here string.Format uses the
            // current culture.
            if (httpResponse is RedirectResult redirectResult)
            {
                var result = new ContentResult()
                {
                    Content = string.Format(_html, redirectResult.Url),
                    ContentType = "text/html",
                    StatusCode = StatusCodes.Status200OK
                };
                return result;
            }

            return httpResponse;
        }
    }
}
