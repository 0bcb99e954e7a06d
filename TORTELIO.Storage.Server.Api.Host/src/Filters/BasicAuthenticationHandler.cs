/*
 * Authenticates each HTTP request for the ASP.NET Core pipeline. It tries an auth cookie first,
 * then the Authorization header as a Bearer, Basic or Negotiate credential, and finally a token
 * handed to the auth service. Every successful path builds a UserIdentity inside an
 * AuthenticationTicket, after checking the user's module access and the IP filter. Tickets and
 * users are kept in two caches shared by all paths, keyed either by the raw token or by the
 * GetSha1Hash of a cookie-style value, so repeat requests skip login and repository calls. A
 * device uid cookie is ensured before any credential is examined.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Exceptions;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Auth;
namespace TORTELIO.Storage.Server.Api.Host.Filters
{
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        /// <summary>
        /// Results of Basic logins, keyed by the whole header value including the "Basic " prefix;
        /// created here rather than injected.
        /// </summary>
        private readonly ICache<string, AuthTokenEntity> _cacheBasicAuth;
        private readonly ICache<long, User> _cacheUser;
        /// <summary>
        /// Per-login attempt counters; GetBasicAuth bumps the counter every time a Basic header
        /// misses _cacheBasicAuth.
        /// </summary>
        private readonly ICache<string, MethodCallIteration> _methodCallIteration;
        /// <summary>
        /// Tickets keyed by token or token hash; a cache hit needs an entry here and in
        /// _tokenUserCache under the same key.
        /// </summary>
        private readonly ICache<string, AuthenticationTicket> _cache;
        /// <summary>
        /// Users keyed the same way as _cache; it is created in the constructor, while _cache is
        /// injected.
        /// </summary>
        private readonly ICache<string, User> _tokenUserCache;
        private readonly ICsCryptoStorageService _csCryptoStorageService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IAuthTokenService _authTokenService;
        private readonly IAuthService _authService;
        private readonly IUserRepository _userRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IIpFilterService _ipFilterService;
        private readonly IOAuth20ServerService _oAuth20ServerService;
        private readonly IKerberosService _kerberosService;
        private readonly ILogger _logger;
        private readonly IModuleAccessService _moduleAccessService;
        private bool _isKerberos;
        /// <summary>
        /// Ticket lifetime in seconds; user entries get double, 90 s, so the ticket's expiry
        /// decides when a full login runs again.
        /// </summary>
        private static readonly int _ticketCacheSecconds = 45;
        private readonly Kerberos.NET.KerberosValidator _validator;
        public BasicAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ICache<long, User> cacheUser,
            ICsCryptoStorageService csCryptoStorageService,
            ICache<string, AuthenticationTicket> cache,
            IMessageSettingsService messageSettingsService,
            ILoggerFactory logger, UrlEncoder encoder,
            ISystemClock clock, ICache<string, MethodCallIteration> methodCallIteration,
            IAuthTokenService authTokenService,
            IAuthService authService,
            IUserRepository userRepository,
            IDeviceRepository deviceRepository,
            IIpFilterService ipFilterService,
            IOAuth20ServerService oAuth20ServerService,
            IKerberosService kerberosService,
            IModuleAccessService moduleAccessService) : base(options, logger, encoder, clock)
        {
            _logger = logger.CreateLogger<BasicAuthenticationHandler>();
            _cacheUser = cacheUser;
            _csCryptoStorageService = csCryptoStorageService;
            _cache = cache;
            _messageSettingsService = messageSettingsService;
            _methodCallIteration = methodCallIteration;
            _authTokenService = authTokenService;
            _authService = authService;
            _userRepository = userRepository;
            _deviceRepository = deviceRepository;
            _ipFilterService = ipFilterService;
            _oAuth20ServerService = oAuth20ServerService;
            _kerberosService = kerberosService;
            _cacheBasicAuth = new Cache<string, AuthTokenEntity>(43200); //Кэшируем basic авторизацию на 12 часов 
            _tokenUserCache = new Cache<string, User>();
            _moduleAccessService = moduleAccessService;
            // Copied once at construction from ContainerExtensions.IsKerberos.
            _isKerberos = ContainerExtensions.IsKerberos;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // The same ip value is used for logging, every IP filter check and the Negotiate
            // validation.
            string ip = Request.GetIp();
            _logger.LogInformation($"Request Path: {Request.Path} Ip: {ip}");
            var req = Request;
            if (req.Headers.ContainsKey(TokenResponseExtension.NameModuleHeader))
            {
                _logger.LogInformation($"Module header: X-Module:{req.Headers["X-Module"]}");
            }
            // Runs before any credential check, so the device cookie is issued even for requests
            // that later fail.
            string deviceUid = CheckDevice(req);
            if (req.Cookies.ContainsKey(TokenResponseExtension.UiNameAuthCookie))
            {
                // A false result from the cookie path is not final: control falls through to
                // header parsing, which fails with an empty token if no header is present.
                if (AuthenticateByCookie(req, ip, out var authenticateResult)) return authenticateResult;
            }
            else if (!req.Headers.ContainsKey(TokenResponseExtension.NameAuthHeader) && !req.Headers.ContainsKey(TokenResponseExtension.NameAuthHeaderLow))
            {
                return GetFailResult("Missing Authorization Header");
            }
            UserIdentity identity = null;
            string token = string.Empty;
            string invalidAuthorizationHeader = "Invalid Authorization Header";
            try
            {
                // The header is read under its normal name first and then under the lowercase
                // name; only the first read is trimmed.
                var headerValue = req.Headers[TokenResponseExtension.NameAuthHeader];
                token = headerValue.ToString()?.Trim();
                if (string.IsNullOrEmpty(token))
                {
                    headerValue = req.Headers[TokenResponseExtension.NameAuthHeaderLow];
                    token = headerValue.ToString();
                }
                if (string.IsNullOrEmpty(token))
                {
                    return GetFailResult(invalidAuthorizationHeader);
                }
                if (token.StartsWith("Bearer "))
                {
                    // When the Bearer token fails validation, the method keeps going with the
                    // unchanged "Bearer ..." string through the checks below.
                    if (AuthenticateByBearerHeader(req, token, out var authenticateResult, ip)) return authenticateResult;
                }
                else if (token.StartsWith("Basic "))
                {
                    // On success the header value is replaced by the issued auth token, so the
                    // cache lookup and Login below see that token; on null the "Basic ..." string
                    // is kept.
                    var basicAuth = GetBasicAuth(token, deviceUid);
                    if (basicAuth != null)
                    {
                        token = basicAuth.AuthToken;
                    }
                }
                else if (token.StartsWith("Negotiate "))
                {
                    var authTokenEntity = _kerberosService.Validate(token, deviceUid, ip);
                    var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
                    // The auth cookie domain gets a leading dot, e.g. "example.com" becomes
                    // ".example.com", so the cookie covers subdomains too.
                    Response.AddAuthCookie(authTokenEntity, "." + domain);
                    token = authTokenEntity.AuthToken;
                }
                // Values longer than 50 characters are first tried as cookie-style token entities;
                // a false result falls through to the plain token lookup.
                if (token.Length > 50 && AuthByEncryptCookie(out var encryptCookie, token, req, ip))
                {
                    return encryptCookie;
                }
                var cachedAuthTicket = _cache[token];
                var cachedUser = _tokenUserCache[token];
                // Both the ticket and the user must still be cached; because the user entry lives
                // 90 s and the ticket 45 s, the ticket's expiry controls a cache miss.
                if (cachedAuthTicket != null && cachedUser != null)
                {
                    if (!CanAccessByModule(cachedUser.Id, req))
                        return AuthenticateResult.Fail("user has not access to module ");
                    if (!_ipFilterService.CheckIp(cachedUser, ip))
                    {
                        _logger.LogError($"IP blocked IP: {ip} User: {cachedUser.Id}");
                        return GetFailResult($"Blocked IP: {ip} User: {cachedUser.Id}");
                    }
                    return AuthenticateResult.Success(cachedAuthTicket);
                }
                else
                {
                    // Cache miss: the token is logged in through the auth service and its user is
                    // loaded, via GetUser's 10-minute user cache.
                    var accessToken = _authService.Login(token);
                    var user = GetUser(accessToken);
                    if (user == null)
                    {
                        return GetFailResult($"User not found UserId:{accessToken?.UserId}");
                    }
                    if (!CanAccessByModule(user.Id, req))
                        return GetFailResult("User has not access to module ");
                    if (!_ipFilterService.CheckIp(user, ip))
                    {
                        _logger.LogError($"IP blocked IP: {ip} User: {user.Id}");
                        return GetFailResult($"Blocked IP: {ip} User: {user.Id}");
                    }
                    identity = new UserIdentity(accessToken, user, _deviceRepository, Request.GetApiContext());
                }
            }
            catch (Exception ex)
            {
                // Any exception from decoding, login, refresh or Kerberos validation ends as the
                // generic invalid-header failure, with the details only in the log.
                _logger.LogError(ex, ex.Message);
                return GetFailResult(invalidAuthorizationHeader);
            }
            // Reached only after the Login branch, because the cached branch returns earlier, so
            // identity is set here.
            if (!string.IsNullOrWhiteSpace(token))
            {
                var principal = new LocalClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(principal, Scheme.Name);
                _cache.SetValue(token, ticket, _ticketCacheSecconds);
                // The user is cached for twice the ticket's time, 2 × 45 = 90 seconds.
                _tokenUserCache.SetValue(token, identity.User, _ticketCacheSecconds * 2);
                return AuthenticateResult.Success(ticket);
            }
            else
            {
                return GetFailResult(invalidAuthorizationHeader);
            }
        }

        /// <summary>
        /// Returns the device uid from the cookie, or issues a freshly generated one when the
        /// cookie is missing or equals a fixed value. The caller passes the uid to Basic login and
        /// Negotiate validation.
        /// </summary>
        private string CheckDevice(HttpRequest httpRequest)
        {
            string uid = Guid.NewGuid().ToString();
            if (httpRequest.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                if (httpRequest.Cookies[TokenResponseExtension.NameDeviceUidCookie] == "147e7ba0-fa13-32c6-c2cc-dcb5c96f618b70a24ec1")
                {
                    AddDeviceUid(uid);
                }
                else
                {
                    uid = httpRequest.Cookies[TokenResponseExtension.NameDeviceUidCookie];
                }
            }
            else
            {
                AddDeviceUid(uid);
            }
            return uid;
        }

        /// <summary>
        /// Writes the uid cookie on the configured domain with a leading dot, valid for two years.
        /// Stale copies are cleared first.
        /// </summary>
        private void AddDeviceUid(string uid)
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
            domain = "." + domain;
            var cookOptions = new CookieOptions()
            {
                Domain = domain,
                Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1), TimeSpan.Zero)
            };
            // Delete clears the cookie without a domain, and the expired empty append clears the
            // domain-wide one; both are emitted before the new value, so the final Set-Cookie
            // carries the uid.
            Response.Cookies.Delete(TokenResponseExtension.NameDeviceUidCookie);
            Response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, string.Empty, cookOptions);
            cookOptions = new CookieOptions()
            {
                Domain = domain,
                Expires = new DateTimeOffset(DateTime.UtcNow.AddYears(2), TimeSpan.Zero)
            };
            Response.Cookies.Append(TokenResponseExtension.NameDeviceUidCookie, uid, cookOptions);
        }
        private AuthenticateResult GetFailResult(string invalidAuthorizationHeader)
        {
            return AuthenticateResult.Fail(invalidAuthorizationHeader);
        }

        /// <summary>
        /// Turns a "Basic ..." header into an AuthTokenEntity through MultiLogin, and caches the
        /// result for 12 hours under the full header value.
        /// </summary>
        private AuthTokenEntity GetBasicAuth(string token, string deviceUid)
        {
            var authToken = _cacheBasicAuth[token];
            if (authToken == null)
            {
                var encodedUsernamePassword = token.Replace("Basic ", "");
                // Invalid base64 throws FormatException here; the caller's catch turns it into the
                // invalid-header failure.
                var decodedBytes = Convert.FromBase64String(encodedUsernamePassword);
                var decodedCombo = Encoding.UTF8.GetString(decodedBytes);
                // The limit of 2 keeps colons in the password: "user:pa:ss" splits into "user" and
                // "pa:ss".
                var usernamePassword = decodedCombo.Split(':', 2);

                if (usernamePassword.Length == 2)
                {
                    var value = usernamePassword[1];
                    var login = usernamePassword[0];
                    // The counter is created on first sight of a login and stored back, so later
                    // attempts for the same login increment the same object.
                    var methodCallIteration = _methodCallIteration[login];
                    _logger.LogInformation("try to login basic auth " + login);
                    if (methodCallIteration == null)
                    {
                        methodCallIteration = new MethodCallIteration(login);
                        _methodCallIteration[login] = methodCallIteration;
                    }
                    methodCallIteration.Increment();
                    authToken = _authTokenService.MultiLogin(new LoginRequest()
                    {
                        Login = login,
                        Password = value,
                        DeviceId = deviceUid,
                        Ip = Request.GetIp()
                    });
                }
                // Stored even when no login was attempted because the decoded text held no colon.
                _cacheBasicAuth[token] = authToken;
            }
            return authToken;
        }

        /// <summary>
        /// Validates an OAuth 2.0 bearer token and builds a ticket from its payload. A true return
        /// means authenticateResult is a success the caller returns directly; on false the caller
        /// ignores the result.
        /// </summary>
        private bool AuthenticateByBearerHeader(HttpRequest httpRequest, string token, out AuthenticateResult authenticateResult, string ip)
        {
            token = token.Replace("Bearer ", "").Trim();
            if (!_oAuth20ServerService.ValidateToken(token, out var payload, out var errorDescription))
            {
                authenticateResult = GetFailResult(errorDescription);
                return false;
            }
            var user = _cacheUser[payload.UserId];
            if (user == null)
            {
                user = _userRepository.Get(payload.UserId);
                // The repository result is cached for 600 seconds, i.e. 10 minutes, even when it
                // is null.
                _cacheUser.SetValue(payload.UserId, user, 600);
            }
            if (user == null)
            {
                authenticateResult = GetFailResult("Invalid Authorization Header");
                return false;
            }
            if (!_ipFilterService.CheckIp(user, ip))
            {
                _logger.LogError($"IP blocked IP: {ip} User: {user.Id}");
                authenticateResult = AuthenticateResult.Fail($"IP blocked IP: {ip} User: {user.Id}");
                return false;
            }
            var accessToken = new AccessToken()
            {
                Token = token,
                ExpiredAt = payload.Exp?.UnixTimeStampToDateTime() ?? new DateTime(),
                UserId = payload.UserId,
                Ip = ip
            };
            var identity = new UserIdentity(accessToken, user, _deviceRepository, Request.GetApiContext());
            var principal = new LocalClaimsPrincipal(identity);
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            // Only the ticket is cached here, under the stripped token; no user entry is written
            // to _tokenUserCache.
            _cache.SetValue(token, ticket, _ticketCacheSecconds);
            authenticateResult = AuthenticateResult.Success(ticket);
            return true;
        }

        /// <summary>
        /// Loads the user for an access token through the 10-minute user cache; a null token yields
        /// null without touching the repository.
        /// </summary>
        private User GetUser(AccessToken accessToken)
        {
            if (accessToken == null)
            {
                return null;
            }

            long userId = accessToken.UserId;
            var user = _cacheUser[userId];
            if (user != null)
            {
                return user;
            }

            user = _userRepository.Get(userId);
            _cacheUser.SetValue(userId, user, 600);
            return user;
        }

        /// <summary>
        /// Exceptions from reading or validating the cookie, including a failed token refresh, are
        /// logged here and reported as false, so the caller moves on to the headers.
        /// </summary>
        private bool AuthenticateByCookie(HttpRequest httpRequest, string ip, out AuthenticateResult authenticateResult)
        {
            try
            {
                var value = httpRequest.Cookies[TokenResponseExtension.UiNameAuthCookie];
                if (AuthByEncryptCookie(out authenticateResult, value, httpRequest, ip)) return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                authenticateResult = GetFailResult($"Missing cookie _Auth. {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Used for both the UI cookie and long header tokens: the value's hash is the cache key,
        /// and on a miss the value is parsed into a token entity and logged in. A false return with
        /// a null entity leaves the default failure result.
        /// </summary>
        private bool AuthByEncryptCookie(out AuthenticateResult authenticateResult, string value, HttpRequest httpRequest, string ip)
        {
            // Set first so that every false return carries a result, as the out parameter
            // requires.
            authenticateResult = AuthenticateResult.Fail("Invalid Authorization Token");
            if (string.IsNullOrWhiteSpace(value)) return false;
            var hashToken = value.GetSha1Hash();
            var cachedTicket = _cache[hashToken];
            var cachedValue = _tokenUserCache[hashToken];
            if (cachedTicket != null && cachedValue != null)
            {
                if (cachedValue != null && !CanAccessByModule(cachedValue.Id, httpRequest))
                {
                    _logger.LogError($"User has not access to module {cachedValue.Id}");
                    authenticateResult = GetFailResult("User has not access to module ");
                    return false;
                }
                if (cachedValue != null && !_ipFilterService.CheckIp(cachedValue, ip))
                {
                    _logger.LogError($"Blocked IP: {ip} User: {cachedValue.Id}");
                    authenticateResult = AuthenticateResult.Fail($"Blocked IP: {ip} User: {cachedValue.Id}");
                    return false;
                }
                _logger.LogInformation("Get data from cache token:" + hashToken + ";Name:" + cachedTicket.Principal.Identity.Name);
                authenticateResult = AuthenticateResult.Success(cachedTicket);
                return true;
            }
            // A null entity means the value is not a token entity, and the method returns false
            // without a login attempt.
            var entity = GetAuthTokenEntity(value);
            if (entity != null)
            {
                AccessToken accessToken = null;
                try
                {
                    accessToken = _authService.Login(entity.AuthToken);
                    accessToken.Type = entity.Type;
                }
                catch (TokenExpiredException)
                {
                    var token = _authService.RefreshToken(entity.AuthToken, entity.RefreshToken);
                    _logger.LogInformation("Refresh old token " + hashToken);
                    entity.ExpiredAt = token.ExpiredAt;
                    entity.RefreshToken = token.RefreshToken;
                    entity.AuthToken = token.Token;
                    entity.Type = entity.Type;
                    accessToken = token;
                    var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
                    // This cookie's domain is passed without the leading dot that the Negotiate
                    // path adds.
                    Response.AddAuthCookie(entity, domain);
                }
                var user = GetUser(accessToken);
                if (user == null)
                {
                    _logger.LogError("user not found UserId " + accessToken?.UserId);
                    authenticateResult = GetFailResult($"user not found UserId:{accessToken?.UserId}");
                    return false;
                }
                if (!CanAccessByModule(user.Id, httpRequest))
                {
                    _logger.LogError("user has not access to module " + user.Id);
                    authenticateResult = AuthenticateResult.Fail("user has not access to module ");
                    return false;
                }
                if (!_ipFilterService.CheckIp(user, ip))
                {
                    _logger.LogError($"Blocked IP: {ip} User: {user.Id}");
                    authenticateResult = GetFailResult($"Blocked IP: {ip} User: {user.Id}");
                    return false;
                }
                var identity = new UserIdentity(accessToken, user, _deviceRepository, Request.GetApiContext());
                var principal = new LocalClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(principal, Scheme.Name);
                // Cached under the hash, not the raw value: 45 s for the ticket and 90 s for the
                // user.
                _cache.SetValue(hashToken, ticket, _ticketCacheSecconds);
                _tokenUserCache.SetValue(hashToken, user, _ticketCacheSecconds * 2);
                _logger.LogInformation($"Set data to cache token:{hashToken};Id:{user.Id};Email:{user.Email}");
                authenticateResult = AuthenticateResult.Success(ticket);
                return true;
            }
            return false;
        }

        private static AuthTokenEntity GetAuthTokenEntity(string value)
        {
            return value.GetAuthTokenEntity();
        }

        /// <summary>
        /// Without the module header, or on paths containing "/api/v1/settings", access is always
        /// granted. Otherwise the header must name a Modules member that is in the user's access
        /// list.
        /// </summary>
        private bool CanAccessByModule(long userId, HttpRequest httpRequest)
        {
            if (!httpRequest.Headers.ContainsKey(TokenResponseExtension.NameModuleHeader) ||
                httpRequest.Path.Value.Contains("/api/v1/settings"))
                return true;
            var moduleName = httpRequest.Headers[TokenResponseExtension.NameModuleHeader];
            // A header value that does not parse to a Modules member denies access before the
            // access service is queried.
            if (!Enum.TryParse(moduleName, out Modules module))
                return false;
            var accessList = _moduleAccessService.GetUserAccess(userId);
            var hasAccess = accessList.Any(x => x == module);
            _logger.LogInformation($"Check module success: {userId}, {module}, {hasAccess}");
            return hasAccess;
        }
    }
}
