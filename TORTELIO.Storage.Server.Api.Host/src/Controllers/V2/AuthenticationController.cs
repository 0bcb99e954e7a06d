/*
 * Serves the v2 authentication HTTP endpoints: password and LDAP login, Kerberos negotiation,
 * registration and activation codes, password reset and change, token refresh, logout, session
 * closing and existence checks on user data. Most actions check the request body, add values taken
 * from the request (client IP, API context, device id, server URL from message settings) and pass
 * the work to the registration manager, user manager, auth services or user repository. Login and
 * registration write auth and device cookies scoped to a domain read from message settings, and
 * login and logout save user-action records. A shared per-device counter cache limits how often
 * one device can ask for reset emails. The injected ticket cache is shared state that HowMany
 * counts and CloseSessions clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Novell.Directory.Ldap;
using TORTELIO.Storage.Server.Api.Host.Controllers.Helpers;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Auth;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication;
using TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// All action routes are relative to api/v2/auth; CurrentUser and CurrentIdentity used below
    /// come from BaseControllerV2.
    /// </summary>
    [Route("api/v2/auth")]
    [ApiController]
    public class AuthenticationController : BaseControllerV2
    {
        readonly IRegistrationManager _registrationManager;
        readonly IAuthTokenService _authTokenService;
        /// <summary>
        /// Shared authentication ticket cache keyed by string; this controller only counts it in
        /// HowMany and empties all of it in CloseSessions.
        /// </summary>
        readonly ICache<string, AuthenticationTicket> _cacheAuthenticationTicket;
        readonly IUserRepository _userRepository;
        readonly IMessageSettingsService _messageSettingsService;
        readonly IChatUserManager _userManager;
        readonly IPasswordService _passwordService;
        readonly IAvatarManager _avatarManager;
        readonly IAuth20Service _auth20Service;
        readonly ILocalLogger _localLogger;
        /// <summary>
        /// Per-device call counters used by CheckIter to throttle LoginResetPassword; entries are
        /// stored with a lifetime of 60 in the cache's own units.
        /// </summary>
        readonly ICache<string, MethodCallIteration> _loginIterationCache;
        readonly IModuleAccessService _moduleAccessService;
        readonly IAuthService _authService;
        readonly IEmailNotifyService _emailNotifyService;
        readonly IOAuth20ServerService _oAuth20ServerService;
        readonly ICustomersService _customersService;
        readonly IUserActionService _userActionService;
        /// <summary>
        /// Every dependency is injected and stored as given, with no null checks.
        /// </summary>
        public AuthenticationController(IRegistrationManager registrationManager, IAuthTokenService authTokenService,
            ICache<string, AuthenticationTicket> cacheAuthenticationTicket, ICache<string, MethodCallIteration> loginIterationCache,
            IUserRepository userRepository, IMessageSettingsService messageSettingsService, IChatUserManager userManager,
            IPasswordService passwordService, IAvatarManager avatarManager,
            IAuth20Service auth20Service, ILocalLogger localLogger,
            IModuleAccessService moduleAccessService, IAuthService authService, IEmailNotifyService emailNotifyService,
            IOAuth20ServerService oAuth20ServerService, ICustomersService customersService,
            IUserActionService userActionService)
        {
            _registrationManager = registrationManager;
            _authTokenService = authTokenService;
            _cacheAuthenticationTicket = cacheAuthenticationTicket;
            _loginIterationCache = loginIterationCache;
            _userRepository = userRepository;
            _messageSettingsService = messageSettingsService;
            _userManager = userManager;
            _passwordService = passwordService;
            _avatarManager = avatarManager;
            _auth20Service = auth20Service;
            _localLogger = localLogger;
            _moduleAccessService = moduleAccessService;
            _authService = authService;
            _emailNotifyService = emailNotifyService;
            _oAuth20ServerService = oAuth20ServerService;
            _customersService = customersService;
            _userActionService = userActionService;
        }

        [HttpGet, Route("HowMany")]
        [Authorize]
        public IActionResult HowMany()
        {
            // Reports how many entries the shared ticket cache holds, which counts cached tickets,
            // not distinct users.
            return Ok(_cacheAuthenticationTicket.Count());
        }

        /// <summary>
        /// NonAction keeps this method out of routing despite its Http attributes; called directly,
        /// it builds a LoginRequest and runs the full Login path, cookies included.
        /// </summary>
        [NonAction]
        [HttpGet]
        [Route("LoginTest")]
        public IActionResult LoginTest([FromQuery] string login, [FromQuery] string loginLdap, string password)
        {
            return Login(new LoginRequest { Password = password, LoginLdap = loginLdap, Login = login });
        }

        [AllowAnonymous]
        [Route("kerberos"), HttpGet]
        public object LoginKerberos()
        {
            // Negotiate handshake: with no resolved user, answer 401 with a Negotiate challenge so
            // the client can retry with a Kerberos ticket; once authenticated, redirect to the
            // SiteUrl setting, or to the request host when it is unset.
            if (CurrentUser is null) {
                Response.Headers["WWW-Authenticate"] = "Negotiate";
                return StatusCode((int)HttpStatusCode.Unauthorized, "Kerberos");
            }
            return RedirectHelper.GetRedirect(_messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent()));
        }

        [HttpPost]
        [Route("Login")]
        public IActionResult Login([FromBody] LoginRequest loginCredentials)
        {
            // A null body or empty login is rejected first; a whitespace-only login passes this
            // check because only null or empty is tested.
            if (string.IsNullOrEmpty(loginCredentials?.Login))
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyOrWhiteSpaceLogin, "EmptyOrWhiteSpaceLogin");
            var login = loginCredentials?.Login?.ToLowerInvariant();
            try
            {
                // IP, action type and API context are set on the request before MultiLogin so the
                // manager receives them with the credentials.
                loginCredentials.Ip = HttpContext.Request.GetIp();
                loginCredentials.UserActionType = (int) UserActionType.ENTERED_ON_MODULE;
                loginCredentials.ApiContext = Request.GetApiContext();
                var domain = GetDomain();
                
                // получить DeviceId
                if (string.IsNullOrEmpty(loginCredentials.DeviceId))
                {
                    // Device id precedence is body value, then device cookie, then a new GUID;
                    // with neither body value nor cookie, a fresh GUID is made and written back as
                    // the device cookie below, so later logins from that client reuse it.
                    if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
                    {
                        loginCredentials.DeviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
                    }

                    if (string.IsNullOrEmpty(loginCredentials.DeviceId))
                    {
                        loginCredentials.DeviceId = Guid.NewGuid().ToString();
                    }
                }
                
                // MultiLogin does the credential check; its failures come back as
                // AuthenticationException or LdapException, handled by the catch blocks at the
                // end.
                var authResponse = _registrationManager.MultiLogin(loginCredentials);
                var currentUser = authResponse.User;

                // Module access values are turned into strings for the response.
                authResponse.ModulesAccess =
                    _moduleAccessService.GetUserAccess(currentUser.Id).Select(x => x.ToString()).ToList();

                // The avatar URL is set only when the user is flagged as having one and info for
                // the Original avatar exists; the URL is built from the user id and the SiteUrl
                // setting or request host.
                if (currentUser.HasAvatar)
                {
                    var avatarInfo = _avatarManager.GetAvatarsInfo(new long[] { currentUser.Id }, AvatarType.Original).FirstOrDefault();
                    if (avatarInfo != null)
                    {
                        currentUser.Avatar = UrlsHelper.GetAvatarUrl(currentUser.Id,
                            _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent()));
                    }
                }
                // A leading dot is added so the cookies cover subdomains; a configured domain d
                // becomes ".d".
                var fullDomain = $".{domain}";
                Response.AddAuthCookie(authResponse?.Tokens, fullDomain);
                Response.AddDeviceCookie(Request, fullDomain, loginCredentials.DeviceId);
                // info login
                _userActionService.Save(new List<UserActionData>
                {
                    new UserActionData
                    {
                        // This success record is saved only after tokens were issued and cookies
                        // added; failed logins leave through the catch blocks and save nothing
                        // here.
                        Date = DateTime.UtcNow,
                        EntityType = EntityTypes.User,
                        Type = UserActionType.SUCCESS_LOGGED_IN,
                        UserId = currentUser.Id,
                        Description = "Успешная авторизация через Api",
                        Obj = new UserActionJsonBase { Context = Request.GetApiContext() }
                    }
                });

                return Ok(authResponse);
            }
            catch (AuthenticationException)
            {
                // AuthenticationException becomes a bare 401 with no body.
                return new StatusCodeResult(401);
            }
            catch (LdapException exception)
            {
                // Only the invalid-credentials LDAP result becomes an Unauthorized ApiException;
                // any other LDAP result code is rethrown unchanged.
                if (exception.ResultCode == LdapException.InvalidCredentials)
                {
                    throw new ApiException(ApiStatusCode.Unauthorized, "Ldap exception", exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Получить текущий домен - для создания куки
        /// </summary>
        /// <returns></returns>
        private string GetDomain()
        {
            // Cookie domain comes from message settings with the TokenResponseExtension default;
            // Login, Logout and LoginResetPassword add a leading dot to it, Register uses it as
            // returned.
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain,
                TokenResponseExtension.DefaultDomain);
            return domain;
        }

        /// <summary>
        /// Generate qr-code by current user (anonymous application)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost, Route("GenerateQr")]
        [Authorize]
        public IActionResult GenerateQr([FromBody] ChatContactQr data)
        {
            // A missing body gets 400 before anything is registered.
            if (data == null)
                return BadRequest();
            // The object is serialized after Register has run, so the QR encodes it as it stands
            // after registration.
            _registrationManager.Register(data);
            var text = JsonConvert.SerializeObject(data, Formatting.Indented);
            var stream = GenerateQrCode.Generate(text);
            // Each call returns a PNG under a new random file name.
            return File(stream, "image/png", $"{Guid.NewGuid()}.png");
        }

        [HttpPost, Route("EmailActivation")]
        [Authorize]
        public IActionResult EmailActivation([FromBody] UsersRequest request)
        {
            // Returns 200 without reading the request.
            return Ok();
        }

        /// <summary>
        /// Check code on activate. Not checking password
        /// Next step need use SetUserPassword (UserController) or UserManager
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost, Route("SendCode")]
        public IActionResult SendCode([FromBody] SendCodeRequest request)
        {
            if (request == null)
                return BadRequest();
            // Only email, phone, device id and password are copied into the entity the manager
            // receives.
            var resultRequest = _registrationManager.SendCode(new SendCodeEntity
            {
                Email = request.Email,
                Phone = request.Phone,
                DeviceId = request.DeviceId,
                UserPassword = request.UserPassword
            });

            return Ok(resultRequest);
        }

        /// <summary>
        /// Check code on activate and set initial password. And call auth.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Return jwt with expire time</returns>
        [HttpPost, Route("CheckCode")]
        public IActionResult CheckCode([FromBody] CheckCodeRequest request)
        {
            if (request == null)
                return BadRequest();
            // The manager receives the ApiUrl setting, or the request host when it is unset.
            request.UrlServerName = GetServerUrl();
            return Ok(_registrationManager.CheckCode(request));
        }

        [HttpPost, Route("AddUser")]
        [Authorize]
        public IActionResult AddUser([FromBody] CheckCodeRequest request)
        {
            if (request == null)
                return BadRequest();
            request.UrlServerName = GetServerUrl();
            // The customer is always taken from the caller, overriding any CustomerId sent in the
            // body.
            request.CustomerId = CurrentUser.CustomerId;
            return Ok(_registrationManager.AddUser(request, CurrentUser));
        }

        /// <summary>
        /// Register new Anonymous User
        /// </summary>
        /// <param name="request"> login (email), password (simple or encrypted - if secureString = true)</param>
        /// <returns>id, access_token, expires_in, refresh_token</returns>
        [HttpPost, Route("Register")]
        public IActionResult Register([FromBody] CheckCodeRequest request)
        {
            if (request == null)
                return BadRequest();
            // Registration is enabled by any non-empty CanRegister value; the value is not
            // interpreted further.
            var canRegister = _messageSettingsService.Get(MessageKeys.CanRegister);
            if (string.IsNullOrEmpty(canRegister))
                return BadRequest($"Please set up parameter in MessageSettings {MessageKeys.CanRegister}");

            request.UrlServerName = GetServerUrl();
            var chatUser = _registrationManager.RegisterUser(request);
            // Right after registration the new user is logged in with the same login, using
            // Password or else UserPassword, and always a new device id, even when a device cookie
            // already exists.
            var loginRequest = new LoginRequest
            {
                Login = request.Login,
                Password = request.Password ?? request.UserPassword,
                DeviceId = Guid.NewGuid().ToString()
            };
            var resultLogin = _registrationManager.Login(loginRequest);

            var domain = GetDomain();
            // The domain here has no leading dot, unlike the cookies written in Login.
            Response.AddAuthCookie(resultLogin?.Tokens, domain);
            Response.AddDeviceCookie(Request, domain, loginRequest.DeviceId);
            // The response body is the registered user; the tokens from the follow-up login reach
            // the client only through the cookies.
            return Ok(chatUser);
        }

        /// <summary>
        /// Сheck Сode And Set User Password
        /// </summary>
        /// <param name="request"> login (email), password (simple or encrypted - if secureString = true)</param>
        /// <returns>id, access_token, expires_in, refresh_token</returns>
        [HttpPost, Route("CheckCodeWithSetUserPassword")]
        public IActionResult CheckCodeWithSetUserPassword([FromBody] CheckCodeWithSetUserPasswordRequest request)
        {
            // The request is passed straight to the manager with no null check at this level.
            return Ok(_registrationManager.CheckCodeWithSetUserPassword(request));
        }

        /// <summary>
        /// Add email for login
        /// </summary>
        /// <param name="request">field Email in ad system as email in Exchange</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost, Route("AddEmail")]
        public IActionResult AddEmail([FromBody] AddEmailRequest request)
        {
            // A null request or empty email gets 400.
            if (string.IsNullOrEmpty(request?.Email))
            {
                return BadRequest("Email is empty");
            }

            // The old email and user type come from the caller, so only the caller's own email is
            // changed; CheckConfirmRequests is set to false.
            _userManager.ChangeEmail(new ChangeEmailEntity
            {
                NewEmail = request.Email,
                UserId = CurrentUser.Id,
                UrlServerName = GetServerUrl(),
                OldEmail = CurrentUser.Email,
                Type = (int) CurrentUser.Type,
                CheckConfirmRequests = false
            });
            return Ok();
        }

        private string GetServerUrl()
        {
            // Uses the ApiUrl setting, or the request host when it is unset.
            return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, Request.Host.ToUriComponent());
        }

        /// <summary>
        /// Для обычного пользователя: Отправляет сообщение на указанный логин.
        /// </summary>
        [Route("Forgot")]
        [HttpPost]
        public IActionResult Forgot([FromBody] ForgotPwdRequest request)
        {
            if (string.IsNullOrEmpty(request?.Login))
            {
                return BadRequest("Login is empty");
            }

            // Lookup order is login, then normalized phone, then email; the first non-null result
            // wins, so input that matches no login but matches a stored phone after normalization
            // resolves through the phone lookup.
            var user = _userRepository.Get(request.Login) ?? _userRepository.GetByPhone(request.Login.NormalizePhone())
                       ?? _userRepository.GetByEmail(request.Login);
            if (user == null)
            {
                return BadRequest("User not found");
            }

            // A reset needs a channel: when email is empty, a contact phone number must exist, and
            // a null Contact counts as no phone.
            if (string.IsNullOrEmpty(user.Email))
            {
                if (string.IsNullOrEmpty(user?.Contact?.PhoneNumber))
                    return BadRequest("Can not send message because email or phone is not set");
            }

            _userManager.ResetPassword(user, GetServerUrl());
            return Ok();
        }

        /// <summary>
        /// Для администратора: Отправляет сообщение на указанные с списке идентификаторов.
        /// </summary>
        [Route("BulkForgot")]
        [HttpPost]
        public IActionResult BulkForgot([FromBody] BulkForgotPwdRequest request)
        {
            // A null request or an empty id list gets 400.
            if (request == null || !request.Ids.FastAny())
                return BadRequest();

            // One result is added per input id in input order, so duplicate ids give duplicate
            // results.
            var response = new BulkForgotPwdResponse {
                Results = new List<ForgotPwdResult>(request.Ids.Count)
            };

            foreach (var userId in request.Ids) {
                try {
                    var user = _userRepository.Get(userId);
                    // An id is skipped as failed when the user is missing, the caller is not admin
                    // of the user's customer, or the user has neither email nor phone; && binds
                    // tighter than ||, so the last two tests form the single "no email and no
                    // phone" case.
                    if (user == null ||
                        !CurrentUser.IsAdmin(user.CustomerId) ||
                        string.IsNullOrEmpty(user.Email) &&
                        string.IsNullOrEmpty(user?.Contact?.PhoneNumber))
                    {
                        response.Results.Add(new ForgotPwdResult {
                            Id = userId
                        });
                        continue;
                    }

                    _userManager.ResetPassword(user, GetServerUrl());
                    response.Results.Add(new ForgotPwdResult {
                        Id = userId,
                        IsSuccess = true
                    });
                }
                catch (Exception) {
                    // Any exception for one id is recorded as a failed result and the loop goes
                    // on; the exception details are dropped.
                    response.Results.Add(new ForgotPwdResult {
                        Id = userId
                    });
                }
            }

            return Ok(response);
        }

        /// <summary>
        /// refresh token
        /// </summary>
        /// <param name="request">login and refresh token</param>
        /// <returns></returns>
        [HttpPost, Route("Refresh")]
        public IActionResult Refresh([FromBody] RefreshTokenData request)
        {
            // The manager does all validation of the login and refresh token.
            return Ok(_registrationManager.GetRefreshToken(request));
        }

        /// <summary>
        /// logout
        /// </summary>
        /// <returns></returns>
        [HttpGet, Route("Logout"), Authorize]
        public IActionResult Logout()
        {
            // With an empty access token, return 200 at once: no action is saved, cookies stay and
            // no token is revoked.
            if (string.IsNullOrWhiteSpace(CurrentIdentity.AccessToken.Token))
                return Ok();

            var domain = GetDomain();
            domain = $".{domain}";
            
            // The logout action is saved before cookies are cleared and the token is revoked.
            _userActionService.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    Date = DateTime.UtcNow,
                    Description = "Выход из системы",
                    EntityType = EntityTypes.User,
                    Type = UserActionType.STARTED_LOGOUT,
                    UserId = CurrentUser.Id,
                    Obj = new UserActionJsonBase {Context = Request.GetApiContext()}
                }
            });
            
            // delete all old cookies
            DeleteAllCookie(domain);

            // create empty cookie
            Response.LogoutCookie(domain);
            // The token is revoked after the cookie headers are set, so cookies are removed even
            // if the revoke fails later.
            _authTokenService.Logout(CurrentIdentity.AccessToken.Token);
                
            // Only the saml2 token type yields a logout URL from the Auth20 service; every other
            // type gets an empty string.
            if (!string.IsNullOrEmpty(CurrentIdentity.AccessToken.Type))
            {
                switch (CurrentIdentity.AccessToken.Type)
                {
                    case "saml2":
                        return Ok(new LogoutUrlValue<string>(_auth20Service.GetLogoutUrl()));
                }
            }

            return Ok(new LogoutUrlValue<string>(""));
        }

        private void DeleteAllCookie(string domain)
        {
            // delete all cookie
            var cookies = Request.Cookies;
            // Only the listed auth and session cookies present in the request are cleared; the
            // device cookie is always kept so the device id outlives logout.
            foreach (var key in cookies)
            {
                if (key.Key != TokenResponseExtension.NameDeviceUidCookie &&
                    (key.Key == TokenResponseExtension.NameAuthHeader ||
                     key.Key == TokenResponseExtension.UiNameAuthCookie ||
                     key.Key == TokenResponseExtension.CsNameAuthCookie ||
                     key.Key == TokenResponseExtension.MySchoolToken ||
                     key.Key == TokenResponseExtension.OAuthAccessToken ||
                     key.Key == TokenResponseExtension.MySession))
                {
                    // Each cookie is both deleted and overwritten with an empty value that expired
                    // a day ago, with SameSite None.
                    var domainCookie = new CookieOptions
                    {
                        Expires = new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
                        SameSite = SameSiteMode.None
                    };
                    Response.Cookies.Delete(key.Key);
                    Response.Cookies.Append(key.Key, string.Empty,
                        domainCookie);
                }
            }
        }

        /// <summary>
        /// Close all session‘s with the user by ID
        /// </summary>
        /// <returns></returns>
        [HttpPost, Route("CloseSessions")]
        [Authorize]
        public IActionResult CloseSessions([FromBody] CloseSessionsRequest request) 
        {
            // Either a non-empty Ids list or a UserId is required.
            if ((request?.Ids.FastAny() != true) && !request.UserId.HasValue)
                return BadRequest();

            // закрыть все сессии
            if (request.UserId != null) {
                // Non-admins may close sessions only for themselves; any other user id gets 406.
                if (!CurrentUser.IsAdmin()) {
                    if (request.UserId.Value != CurrentUser.Id) {
                        return StatusCode((int)HttpStatusCode.NotAcceptable);
                    }
                }

                // The caller's current token is excluded so the request does not end its own
                // session; with three active tokens including the current one, two are disabled.
                var activeTokens = _authService.GetActiveTokens(request.UserId.Value)
                    .Where(x=>x.Id!=CurrentIdentity.AccessToken.Id).ToList();

                for (var id = 0; id < activeTokens.Count; id++) {
                    _authService.DisableToken(activeTokens[id].Id, CurrentUser);
                }

                return Ok();
            }

            // Only the first id in Ids is disabled; the other ids are not used. The whole ticket
            // cache is then emptied, so every cached ticket, not only the disabled one, must be
            // built again.
            _authService.DisableToken(request.Ids.First(), CurrentUser);
            _cacheAuthenticationTicket.Clear();
            return Ok();
        }

        /// <summary>
        /// Change Password
        /// </summary>
        /// <param name="request">login and password in simple string</param>
        /// <returns></returns>
        [HttpPost, Route("ChangePassword"), Authorize]
        public IActionResult ChangePassword([FromBody] ChangePasswordRequest request)
        {
            var user = _userRepository.Get(request.UserId);
            if (user == null)
                return BadRequest("User bot found");

            // Allowed for the user themselves or an admin of the user's customer; others get
            // Forbid.
            if (user.Id != CurrentUser.Id && !CurrentUser.IsAdmin(user.CustomerId))
                return Forbid();
            // Only new and confirm values are compared; the current password is never checked.
            if (request.NewPassword != request.ConfirmPassword)
            {
                return BadRequest("Password and ConfirmPassword is not equals");
            }

            // The hash uses the contact's ExternalId along with the new password, so a user with a
            // null Contact fails here.
            var securePass = _passwordService.GetHash(request.NewPassword, user.Contact.ExternalId);

            _userRepository.UpdatePassword(request.UserId, securePass);
            return Ok();
        }

        /// <summary>
        /// Check that user with same login or email exists. For validate new user login and email.
        /// Please use only in registration process
        /// </summary>
        /// <param name="field"></param>
        [HttpGet, Route("userexists"), Authorize]
        public IActionResult UserDataExists([FromQuery] string field, ExistField existField, long? userId)
        {
            // LoginAndEmail needs userId, since it tests for a match owned by someone other than
            // that user.
            if (existField == ExistField.LoginAndEmail && userId == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "Don't set userId");
            // The switch expression has no default arm, so an ExistField value not listed throws
            // at runtime.
            var result = new ExistsUserResponce
            {
                ExistsUser = existField switch
                {
                    ExistField.Email => _userRepository.GetByEmail(field) != null,
                    ExistField.Login => _userRepository.Get(field) != null,
                    ExistField.Phone => _userRepository.GetByPhone(field.NormalizePhone()) != null,
                    ExistField.LoginAndEmail => (_userRepository.GetByEmail(field)?.Id ?? userId) != userId ||
                                                (_userRepository.Get(field)?.Id ?? userId) != userId
                }
            };
            return Ok(result);
        }

        /// <summary>
        /// Check that user with same login exists. For validate new email.
        /// Please use only in E-Comm services
        /// </summary>
        /// <param name="email"></param>
        [HttpGet, Route("emailexists"), AllowAnonymous]
        public IActionResult EmailExists([FromQuery] string email)
        {
            var result = new ExistsUserResponce();
            // A blank email leaves ExistsUser at its default and skips the lookup.
            if (!string.IsNullOrWhiteSpace(email))
            {
                result.ExistsUser = _userRepository.GetByEmail(email) != null;
            }

            return Ok(result);
        }

        [HttpPost, Route("ResetPassword"), Authorize]
        public IActionResult ResetPassword([FromBody] ResetPasswordRequest request)
        {
            // Either a non-zero UserId or an email is required; when UserId has any value,
            // including 0, it is used and Email is ignored.
            if (request.UserId.GetValueOrDefault() == 0 && string.IsNullOrEmpty(request.Email))
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "EmptyParameter");

            User user;
            if (request.UserId != null)
                user = _userRepository.Get((long) request.UserId);
            else
                user = _userRepository.GetByEmail(request.Email);

            if (user == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.UserIsNotExists, "UserIsNotExists");

            // Only an admin of the target's customer, or the user themselves, may start a reset.
            if (!_customersService.IsAdmin(CurrentUser.Roles, user.CustomerId) && CurrentUser.Id != user.Id)
            {
                //Если ты не себя меняешь
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights, "NoRights");
            }

            // A super admin can be reset only by that same user, even by admins of their customer.
            if (user.IsSuperAdmin() && user.Id != CurrentUser.Id)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights, "NoRights");
            }

            // No additional email is passed; the service's returned URL is given back to the
            // caller.
            var url = _emailNotifyService.ResetPasswordByUser(user, string.Empty);
            return Ok(new ResetPasswordByUserResponce {Url = url});
        }

        [HttpPost, Route("LoginResetPassword")]
        public IActionResult LoginResetPassword([FromBody] ResetPasswordRequest request)
        {
            // Email is the only required field for this anonymous reset.
            if (string.IsNullOrEmpty(request.Email))
            {
                return BadRequest("Don't set email");
            }

            // Device id comes from the cookie, or a new GUID that is written as a cookie, so
            // repeated calls from the same client share one throttle counter.
            var deviceId = Guid.NewGuid().ToString();
            if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                deviceId = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            }
            else
            {
                var domain = GetDomain();
                Response.AddDeviceCookie(Request, $".{domain}", deviceId);
            }

            // Throttling runs before the user lookup, so requests for unknown emails count too.
            CheckIter(deviceId);

            var user = _userRepository.GetByEmail(request.Email);
            // An unknown email is logged and answered with the same empty 200 as success.
            if (user == null)
            {
                _localLogger.Error("User not found: " + request.Email);
                return Ok();
            }

            _emailNotifyService.ResetPasswordByUser(user, request.AdditionalEmail);

            return Ok();
        }

        private void CheckIter(string key)
        {
            // The counter is stored only when it is first created, and it is checked after
            // incrementing, so within one cache lifetime the sixth call throws TooManyRequests.
            var iter = _loginIterationCache[key];
            if (iter == null)
            {
                iter = new MethodCallIteration(key);
                _loginIterationCache.SetValue(key, iter, 60);
            }

            iter.Increment();
            if (iter.Count > 5)
            {
                throw new ApiException(ApiStatusCode.TooManyRequests,
                    "User try reset password to many times");
            }
        }

        [HttpPost, Route("CheckCodeWithSetPasswordByUser")]
        public IActionResult CheckCodeWithSetPasswordByUser([FromBody] CheckCodeWithSetUserPasswordRequest request)
        {
            // When CryptedPassword is set, it is Base64-decoded and decrypted, and the result
            // replaces UserPassword; text that is not valid Base64 makes Convert throw.
            if (!string.IsNullOrEmpty(request.CryptedPassword))
            {
                request.UserPassword = _oAuth20ServerService.DeCrypt(Convert.FromBase64String(request.CryptedPassword));
            }

            // The manager's result is returned as the response Status.
            var result = new ChangePasswordByUserResponse
            {
                Status = _registrationManager.CheckCodeWithSetPasswordByUser(request)
            };

            return Ok(result);
        }

        [HttpGet, Route("CheckSetPasswordCode")]
        public IActionResult CheckSetPasswordCode([FromQuery] string code)
        {
            // The code is passed to the manager unchecked; its result is the response body.
            return Ok(_registrationManager.CheckCodeSetPassword(code));
        }
    }
}
