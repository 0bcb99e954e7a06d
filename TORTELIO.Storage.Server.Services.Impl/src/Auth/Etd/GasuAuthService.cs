/*
 * Signs a user in through an external OAuth 2.0 portal and turns the portal's answer into this
 * server's own auth token. GetRequestUrl builds the authorization URL and stores a random state
 * against the device uid in _cache. GetAuthResult later checks and removes that state, gets an
 * access token from GetAccessToken when the caller passed none, and hands off to Auth. Auth either
 * reuses a still-valid local token or fetches the portal profile, requires membership in
 * _groupName, then updates an existing user or registers a new one, and publishes a sync message.
 * GetPublicKey, VerifyToken and GetUserInfoFromToken check JWT signatures against a modulus cached
 * in _cache.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Novell.Directory.Ldap;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.Services.Entities;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Impl.Helpers.ASC.FederatedLogin.Helpers;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Services.Impl.Auth.Etd
{
    public sealed partial class GasuAuthService : IAuth20Service
    {
        private readonly ILocalLogger _localLogger;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IUserService _userService;
        private readonly IContactRepository _contactRepository;
        private readonly IRegistrationManager _registrationManager;
        private readonly IAuthTokenService _authTokenService;
        private readonly IPasswordService _passwordService;
        private readonly IUserRepository _userRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Holds two kinds of entries: "state_"-prefixed keys that map an issued state to its
        /// device uid (written by GetRequestUrl, checked and removed by GetAuthResult), and
        /// "keyjwt_public", which holds the RSA modulus string from GetPublicKey.
        /// </summary>
        private ICache<string, string> _cache = new Cache<string, string>(300);
        /// <summary>
        /// Maps a portal id to the User found in the repository. GetExternalId stores whatever the
        /// repository returns, even null, and a null read counts as a miss, so an unknown id is
        /// queried again on each sign-in.
        /// </summary>
        private ICache<string, User> _cacheUser = new Cache<string, User>(300);
    
        private string EsiaAuthUrl =  "https://sso-portal.example";
        private string _clientId = "YOUR_CLIENT_ID";
        /// <summary>
        /// HasGroup accepts a profile only when one of its organizations lists a group equal to
        /// this value, compared by exact, case-sensitive string equality.
        /// </summary>
        private string _groupName = "SVPONP";
        private string _scope = "fullname email snils usr_org openid";
    
        public GasuAuthService(
            ILocalLogger localLogger,
            IDeviceRepository deviceRepository,
            IUserService userService,
            IContactRepository contactRepository,
            IRegistrationManager registrationManager,
            IAuthTokenService authTokenService,
            IPasswordService passwordService,
            IUserRepository userRepository,
            ISingleRmqBus singleRmqBus,
            IMessageSettingsService messageSettingsService)
        {
            _localLogger = localLogger;
            _deviceRepository = deviceRepository;
            _userService = userService;
            _contactRepository = contactRepository;
            _registrationManager = registrationManager;
            _authTokenService = authTokenService;
            _passwordService = passwordService;
            _userRepository = userRepository;
            _singleRmqBus = singleRmqBus;
            _messageSettingsService = messageSettingsService;
        }
    
        /// <summary>
        /// The state GUID ties the later callback to the device: GetAuthResult accepts the callback
        /// only if the cached value for "state_" + state equals the deviceUid it receives. The
        /// timestamp has the pattern year.month.day hour:minute:second followed by a fixed "+0000".
        /// </summary>
        public string GetRequestUrl(string referer = null, string deviceUid = null)
        {
            var redirectUrl = _messageSettingsService.GetDefault(MessageKeys.OAuthRedirectUrl, MessageKeys.OAuthRedirectUrlDefault);
            var ts = DateTime.UtcNow.ToString("yyyy.MM.dd HH:mm:ss +0000");
            var state = Guid.NewGuid().ToString();
            // A null deviceUid is stored as is, but GetAuthResult rejects an empty deviceUid
            // before its lookup, so such a state can never be redeemed.
            _cache.SetValue("state_" + state, deviceUid);
            // GetRedirectUrl returns the fixed AcceptCode address whatever is passed, so the
            // redirect_uri sent here is the same one GetAccessToken sends when it exchanges the
            // code.
            var redirect = GetRedirectUrl(redirectUrl);
    
            var queryParams = new Dictionary<string, string>
            {
                { "client_id", _clientId },
                { "client_secret", string.Empty },
                { "redirect_uri", redirect },
                { "scope", _scope },
                { "response_type", "code" },
                { "state", state },
                { "timestamp", ts},
                { "access_type", "offline"},
                { "outerLoginAc", "true" }
                
            };
            // Only the values are URL-encoded. HttpUtility.UrlEncode turns the spaces in _scope
            // into '+', and the empty client_secret becomes "client_secret=".
            var paramString = string.Join("&", queryParams.Select(pair => pair.Key + "=" + System.Web.HttpUtility.UrlEncode(pair.Value)));
            var resultUrl = EsiaAuthUrl + "/aas/oauth2/ac?" + paramString;
            _localLogger.Info("Request GetCode url: GET " + resultUrl);
            return resultUrl;
        }
    
        private static string GetRedirectUrl(string redirectSite)
        {
            return "https://sso-portal.example/server/api/v1/OAuth20/AcceptCode";
        }
    
        /// <summary>
        /// Any exception, including the ApiException from the state check, is caught and comes back
        /// as an OAuthAuthResponse with only Error set, so callers must check Error rather than
        /// catch. EtdAccessToken stays null when the caller supplied accessToken.
        /// </summary>
        public OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, string ip)
        {
            _localLogger.Info("GetAuthResult etd auth " + deviceUid);
            try
            {
                // The state must be one sent in a request URL for this device; it is taken once.
                if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(deviceUid) || _cache["state_" + state] != deviceUid)
                {
                    throw new ApiException(ApiStatusCode.Unauthorized, "Invalid state");
                }
                // The entry is removed before the token exchange, so if the exchange or Auth
                // fails, the same callback cannot be retried; a new request URL is needed.
                _cache.Delete("state_" + state);

                OAuthAccessToken etdAccessToken = null;
                // When an access token is supplied, no exchange happens. The code is still passed
                // on, and in Auth a non-empty code skips the local token lookup.
                if (string.IsNullOrEmpty(accessToken))
                {
                    etdAccessToken = GetAccessToken(code, state);
                    accessToken = etdAccessToken.AccessToken;
                }
    
                var response = Auth(deviceUid, accessToken, code, state, ip);
                response.EtdAccessToken = etdAccessToken;
                _localLogger.Info("Success GetAuthResult etd auth " + deviceUid);
                return response;
            }
            catch (Exception e)
            {
                _localLogger.Error(e.Message, e);
                return new OAuthAuthResponse
                {
                    Error = e.Message
                };
            }
        }
    
        /// <summary>
        /// Makes two blocking requests. The first asks the clientSecret endpoint for a secret; the
        /// second sends that secret with the code to the token endpoint. The token endpoint's
        /// answer is read either as a script redirect that carries the token or as JSON.
        /// </summary>
        public OAuthAccessToken GetAccessToken(string code, string state)
        {
            var redirectUrl = GetRedirectUrl(_messageSettingsService.GetDefault(MessageKeys.OAuthRedirectUrl, MessageKeys.OAuthRedirectUrlDefault)); 
            var ts = DateTime.UtcNow.ToString("yyyy.MM.dd HH:mm:ss +0000");
            var urlToken = EsiaAuthUrl + "/oauth/clientSecret?client_id=" + _clientId + "&state=" + state +
                           "&scope=" + _scope + "&timestamp=" + ts;
            var responseToken = string.Empty;
            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                ClientCertificateOptions = ClientCertificateOption.Manual
            };
            _localLogger.Info("Call client secret: " + urlToken);
            // HttpClient disposes the handler along with itself here, so each call builds a fresh
            // handler and connection.
            using (var http1 = new HttpClient(handler))
            {
                // The whole response body, unparsed, becomes the client_secret value in the second
                // request.
                responseToken = http1.GetAsync(urlToken).Result.Content.ReadAsStringAsync().Result;
            }
            
            var queryParams = new Dictionary<string, string>
            {
                { "client_id", _clientId },
                { "code", code },
                { "grant_type", "authorization_code" },
                { "client_secret", responseToken },
                { "state", state },
                { "redirect_uri", redirectUrl },
                { "scope", _scope },
                { "timestamp", ts },
                { "token_type", "Bearer" },
                { "outerLoginTe", "true"},
            };
            var paramString = string.Join("&", queryParams.Select(pair => pair.Key + "=" + System.Web.HttpUtility.UrlEncode(pair.Value)));
    
            var url = EsiaAuthUrl + "/aas/oauth2/te?" + paramString;
            _localLogger.Info("Request OAuth2 GetAccessToken: Url:GET " + EsiaAuthUrl + "/aas/oauth2/te");
            string body = RequestHelper.PerformRequest(url, "application/x-www-form-urlencoded", "GET", null, null, 10000);
            _localLogger.Info("Response OAuth2 GetAccessToken Url:GET " + EsiaAuthUrl + "/aas/oauth2/te");
            // The token endpoint can answer with a page whose script sets window.location.href;
            // the token is the text between the first pair of double quotes after that marker. For
            // example, for the body window.location.href = "abc123"; startPos lands on the first
            // quote, endPos is one past it, endIf is the closing quote, and str is "abc123".
            // ExpiresIn is then fixed at 1440 and TokenType is left unset.
            if (body.Contains("window.location.href = "))
            {
                var startPos = body.IndexOf("window.location.href = ");
                startPos = body.IndexOf("\"", startPos);
                var endPos = startPos + 1;
                var endIf = body.IndexOf("\"", endPos);
                var str = body.Substring(endPos, endIf - endPos);
                return new OAuthAccessToken()
                {
                    AccessToken = str,
                    ExpiresIn = 1440,
                    Scope = _scope
                };
            }
    
            // A body of "null" or an empty body deserializes to null and is reported as
            // Unauthorized. Otherwise the camelCase accessToken and expiresIn fields are copied.
            GasuAccessToken tokenResponse = JsonConvert.DeserializeObject<GasuAccessToken>(body);
            if (tokenResponse == null)
                throw new ApiException(ApiStatusCode.Unauthorized);
            return new OAuthAccessToken()
            {
                AccessToken = tokenResponse.accessToken,
                ExpiresIn = tokenResponse.expiresIn,
                Scope = _scope,
                TokenType = "Bearer"
            };
        }
    
        /// <summary>
        /// Restores base64 padding and then maps the URL-safe alphabet back ('_' to '/', '-' to
        /// '+'). For example, a 10-character input has 10 % 4 = 2, so "====".Substring(2) = "==" is
        /// appended, giving 12 characters. A length of the form 4k+1 gets "===", which
        /// Convert.FromBase64String rejects with a FormatException.
        /// </summary>
        static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0
                ? base64Url
                : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/")
                .Replace("-", "+");
            return Convert.FromBase64String(base64);
        }
    
        /// <summary>
        /// Returns only the modulus "n" of the first key in the realm's JWKS document; callers pair
        /// it with the fixed exponent "AQAB". A missing modulus is cached as null, and because of
        /// the IsNullOrEmpty check below, the next call fetches the document again.
        /// </summary>
        public string GetPublicKey()
        {
            // Determine CaсheKey
            string keyCache = "keyjwt_public";
                
            string cachedResponse = _cache[keyCache];
    
                // Check Exitst Value in Cache
            if (!string.IsNullOrEmpty(cachedResponse))
                    // Return value from cache, if exists
                return cachedResponse;
            var services = RequestHelper.PerformRequest(_messageSettingsService.GetDefault(MessageKeys.MySchoolBaseUrl, MessageKeys.MySchoolBaseDefault) + "/auth/realms/etd-realm/protocol/openid-connect/certs", "application/x-www-form-urlencoded", "GET", "", null, 10000);
            var jsonobjKeys = JsonConvert.DeserializeObject<dynamic>(services);
            // Only keys[0] is read, so a token signed with any other key in the set fails
            // verification.
            var key = jsonobjKeys.keys[0]?.n?.ToString();
            _cache.SetValue(keyCache, key);
            return key;
        }
    
        /// <summary>
        /// Performs an RS256 check by hand: the SHA-256 hash of "header.payload" is verified
        /// against the base64url-decoded third part, using a PKCS#1 v1.5 signature. It checks the
        /// signature alone; issuer, audience and lifetime are validated only in
        /// GetUserInfoFromToken. A string with fewer than two dots throws IndexOutOfRangeException.
        /// </summary>
        public bool VerifyToken(string jwt)
        {
            var jwtParts = jwt.Split('.');
    
            var rsa = new RSACryptoServiceProvider();
            var publicKey = GetPublicKey();
            rsa.ImportParameters(new RSAParameters()
            {
                Modulus = FromBase64Url(publicKey),
                Exponent = FromBase64Url("AQAB")
            });
            
            var hash = SHA256Managed.Create().ComputeHash(
                Encoding.UTF8.GetBytes(string.Concat(jwtParts[0], ".", jwtParts[1])));
    
            var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
            rsaDeformatter.SetHashAlgorithm("SHA256");
            if (rsaDeformatter.VerifySignature(hash, FromBase64Url(jwtParts[2])))
            {
                return true;
            }
    
            return false;
        }
    
        /// <summary>
        /// Produces the final sign-in result in one of three ways: a reused local token, an update
        /// of an existing user with a new device, or registration of a new user. Every path through
        /// the portal ends with a redirect to auth.html carrying the auth token.
        /// </summary>
        public OAuthAuthResponse Auth(string deviceUid, string accessToken, string code, string state, string ip)
        {
            var domain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, "disk-portal.example");
            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
    
            
            // With no code (as in the three-argument overload), accessToken is first tried as this
            // server's own token. A match returns at once with a redirect to the bare site URL and
            // no portal call. A miss falls through to the portal request, with an empty code and
            // state.
            if (string.IsNullOrEmpty(code)) {
                var result = _authTokenService.GetAuthValidToken(accessToken);
                if (result?.Token != null)
                {
                    return new OAuthAuthResponse
                    {
                        RedirectUrl = siteUrl,
                        Domain = domain,
                        Token = new AuthTokenEntity
                        {
                            AuthToken = result.Token.Token,
                            RefreshToken = result.Token.RefreshToken,
                            UserId = result.User.Id,
                            User = result.User,
                            ExpiredAt = result.Token.ExpiredAt
                        },
                    };
                }
    
                _localLogger.Error("Token not found;code:" + code);
            }
    
            _localLogger.Info("Call gasu auth " + deviceUid);
            Dictionary<string, string> queryParams = new Dictionary<string, string>();
    
            queryParams.Add("code", code);
            queryParams.Add("state", state);
            queryParams.Add("access_token", accessToken);
    
            // A null value encodes to null, which the concatenation turns into an empty value such
            // as "state=".
            var paramString = string.Join("&", queryParams.Select(pair => pair.Key + "=" + System.Web.HttpUtility.UrlEncode(pair.Value)));
    
            var url = EsiaAuthUrl + "/oauth/esiaRedirectOuterUserInfo?" + paramString;
            _localLogger.Info("Request user data url:GET " + EsiaAuthUrl + "/oauth/esiaRedirectOuterUserInfo");
            var body = RequestHelper.PerformRequest(url, "application/x-www-form-urlencoded", "GET", null, null, 10000);
            _localLogger.Info("Response user data url:GET " + EsiaAuthUrl + "/oauth/esiaRedirectOuterUserInfo" + "; Body" + body);
            User user = null;
            var gasuUserInfo = JsonConvert.DeserializeObject<GasuUserInfo>(body);
    
            // The group check comes before the user lookup, so even a known user is refused with
            // status 450 without group membership. A body that deserializes to null also fails
            // here, and the raw body is put in the error message.
            var containsGroup = HasGroup(gasuUserInfo);
    
            if (!containsGroup)
            {
                _localLogger.Error("Empty esia roles");
                throw new ApiException(((ApiStatusCode) 450), "Empty esia roles " + body);
            }
    
            // A profile with no id gives a null user, which sends the flow to registration.
            user = GetUserFromToken(gasuUserInfo);
    
            string appCode = Contracts.Models.Application.Api;
            Device device;
            AuthTokenEntity authToken;
            if (user != null)
            {
                // An existing user's contact names and email are overwritten from the portal
                // profile on every sign-in. Map either throws or returns a new object, so the null
                // check below does not skip the save.
                var contact = user.Contact;
                if (contact != null)
                {
                    var userInfo = Map(gasuUserInfo);
                    if (userInfo != null)
                    {
                        contact.Surname = userInfo.Surname;
                        contact.FirstName = userInfo.FirstName;
                        contact.MiddleName = userInfo.MiddleName;
                        contact.Email = userInfo.Email;
                 
                        _userService.Save(new List<Contact>(){contact});
                    }
                }
    
                // Each sign-in of an existing user saves a new Device, with a hash of a random
                // GUID as its password hash. The instance returned by Save is the one used to
                // create the token.
                device = new Device
                {
                    Type = appCode.GetAppType(),
                    UserId = user.Id,
                    DeviceUid = deviceUid,
                    Status = DeviceStatus.Active,
                    PasswordHash = _passwordService.GetHash(Guid.NewGuid().ToString(), ""),
                    CreatedAt = DateTime.UtcNow,
                    Description = "Unknown",
                    DeviceModel = appCode.ToString(),
                    ClientVersion = "1.1",
                    OsVersion = "empty"
                };
                device = _deviceRepository.Save(device);
                authToken = _authTokenService.GetAuthTokenEntity(user, device, "", "");
            } else
            {
                // Registration takes Login from Map: the email if it is not null, otherwise inn,
                // otherwise snils. The password is a random GUID that this flow never returns.
                var userInfo = Map(gasuUserInfo);
                authToken = _registrationManager.AddUser(new AddUserRequest
                {
                    Application = appCode,
                    DeviceId = deviceUid,
                    Email = userInfo.Email,
                    Surname = userInfo.Surname,
                    FirstName = userInfo.FirstName,
                    MiddleName = userInfo.MiddleName,
                    Login = userInfo.PreferredUsername,
                    UserPassword = Guid.NewGuid().ToString(),
                    ExternalId = userInfo.EsiaIdentifier,
                    Ip = ip,
                });
            }
    
            // Runs for both the existing-user and new-user branches, and carries the portal access
            // token rather than the local one. It relies on authToken.User being set by either
            // GetAuthTokenEntity or AddUser.
            _singleRmqBus.Publish(new EtdSyncUserInfoMessage
            {
                UserId = authToken.User.Id,
                Token = accessToken
            });
    
            // Encrypt is called before AuthToken is read into the redirect query, so both the
            // query and the returned Token carry the value that Encrypt leaves.
            authToken.Encrypt();
            var redirect = siteUrl + "/auth.html?" + TokenResponseExtension.UiNameAuthCookie + "=" + authToken.AuthToken;
            
            _localLogger.Info("Success etd auth " + deviceUid + ";url:" + siteUrl + "/auth.html");
            return new OAuthAuthResponse
            {
                RedirectUrl = redirect,
                Domain = domain,
                Token = authToken
            };
        }
    
        /// <summary>
        /// Picks the first role, in payload order, that has a non-blank email. Returns null when
        /// there are no roles or when no role has an email.
        /// </summary>
        private GasuUserInfoRoles FindEsiaRole(GasuUserInfo obj)
        {
            if (obj?.esiaRoles == null)
            {
                return null;
            }
    
            var esiaRoles = obj.esiaRoles;
            foreach (var role in esiaRoles)
            {
                if (!string.IsNullOrWhiteSpace(role.email))
                {
                    return role;
                }
            }
    
            return null;
        }
        
        /// <summary>
        /// Null organization lists and null group lists are skipped rather than treated as errors.
        /// The first exact match in any organization returns true.
        /// </summary>
        private bool HasGroup(GasuUserInfo obj)
        {
            if (obj?.esiaOrganizations == null)
            {
                return false;
            }
    
            var esiaOrgs = obj.esiaOrganizations;
            foreach (var esiaOrg in esiaOrgs)
            {
                if (esiaOrg.esiaGroups != null)
                {
                    foreach (var group in esiaOrg.esiaGroups)
                    {
                        if (group == _groupName)
                        {
                            return true;
                        }
                    }
                }
            }
    
            return false;
        }
        
        /// <summary>
        /// The email comes from the first role that has one, otherwise from the top-level field.
        /// Because ?? tests only for null, an empty top-level email still wins over inn: with no
        /// role email and obj.email = "", both Email and PreferredUsername become "". A null obj
        /// throws a NullReferenceException at obj.email.
        /// </summary>
        private OAuthUserInfo Map(GasuUserInfo obj)
        {
            var role = FindEsiaRole(obj);
    
            var email = role?.email;
            if (string.IsNullOrEmpty(email))
            {
                email = obj.email;
            }
    
            var preferredUsername = email ?? obj.inn ?? obj.snils;
            return new OAuthUserInfo()
            {
                FirstName = obj.firstName,
                Email = email,
                MiddleName = obj.middleName,
                EsiaIdentifier = obj.id,
                FamilyName = obj.lastName,
                Gender = obj.gender,
                Surname = obj.lastName,
                PreferredUsername = preferredUsername,
            };
        }
    
        /// <summary>
        /// An empty code and state make Auth try accessToken as a local token before calling the
        /// portal.
        /// </summary>
        public OAuthAuthResponse Auth(string deviceUid, string accessToken, string ip)
        {
            return Auth(deviceUid, accessToken, string.Empty, string.Empty, ip);
        }

        /// <summary>
        /// The user data the sign-in portal gives for an access token, as Auth reads it.
        /// </summary>
        public OAuthUserInfo GetUserInfo(string oauthToken)
        {
            // Unlike Auth, only access_token is sent, with no code or state, and no group check is
            // made.
            var url = EsiaAuthUrl + "/oauth/esiaRedirectOuterUserInfo?access_token=" + System.Web.HttpUtility.UrlEncode(oauthToken);
            var body = RequestHelper.PerformRequest(url, "application/x-www-form-urlencoded", "GET", null, null, 10000);
            return Map(JsonConvert.DeserializeObject<GasuUserInfo>(body));
        }
    
        public string GetLogoutUrl()
        {
            return "";
        }
        
        /// <summary>
        /// JsonWebTokenHandler checks the signature against the cached modulus, the issuer as the
        /// base URL plus "/auth/realms/etd-realm", the audience as _clientId, and the lifetime,
        /// which TokenValidationParameters validates by default. A token that fails raises
        /// Unauthorized. Claims are then read again from the raw token.
        /// </summary>
        public OAuthUserInfo GetUserInfoFromToken(string token)
        {
            var publicKey = GetPublicKey();
            var validation = new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
            {
                IssuerSigningKey = new RsaSecurityKey(new RSAParameters { Modulus = FromBase64Url(publicKey), Exponent = FromBase64Url("AQAB") }),
                ValidIssuer = _messageSettingsService.GetDefault(MessageKeys.MySchoolBaseUrl, MessageKeys.MySchoolBaseDefault) + "/auth/realms/etd-realm",
                ValidAudience = _clientId
            }).Result;
            if (!validation.IsValid)
            {
                throw new ApiException(ApiStatusCode.Unauthorized, "Invalid token");
            }
            var jsonWebTokenHandler = new JsonWebToken(token);
            var etdUserInfo = new OAuthUserInfo();
            var claims = jsonWebTokenHandler.Claims;
            foreach (var cl in claims)
            {
                switch(cl.Type)
                {
                    case "urn:esia:sbj_id":
                        etdUserInfo.EsiaIdentifier = cl.Value;
                        break;
                    case "preferred_username":
                        etdUserInfo.PreferredUsername = cl.Value;
                        break;
                    case "name":
                        // "name" fills FirstName only if it is still empty, whereas "given_name"
                        // always overwrites it, so given_name wins in either claim order. If
                        // "name" = "Ann Lee" comes before "given_name" = "Ann", the result is
                        // "Ann"; in the reverse order it stays "Ann".
                        etdUserInfo.FirstName ??= cl.Value;
                        break;
                    case "middle_name":
                        etdUserInfo.MiddleName = cl.Value;
                        break;
                    case "family_name":
                        // Both name fields are set from the one claim.
                        etdUserInfo.Surname = etdUserInfo.FamilyName = cl.Value;
                        break;
                    case "given_name":
                        etdUserInfo.FirstName = cl.Value;
                        break;
                    case "etd_id":
                        // long.Parse and bool.Parse throw FormatException on unexpected values.
                        // Nothing here catches them, so the exception reaches the caller.
                        // bool.Parse accepts "true" and "false" in any letter case.
                        etdUserInfo.EtdId = long.Parse(cl.Value);
                        break;
                    case "locale":
                        etdUserInfo.Locale = cl.Value;
                        break;
                    case "sub":
                        etdUserInfo.Sub = cl.Value;
                        break;
                    case "email_verified":
                        etdUserInfo.IsEmailVerified = bool.Parse(cl.Value);
                        break;
                    case "gender":
                        etdUserInfo.Gender = cl.Value;
                        break;
                    case "email":
                        etdUserInfo.Email = cl.Value;
                        break;
                }
                
            }
            return etdUserInfo;
        }
    
        /// <summary>
        /// Reads the portal profile's id and looks it up through GetExternalId. A null profile or a
        /// null id yields null, which Auth treats as a new user.
        /// </summary>
        private User GetUserFromToken(GasuUserInfo obj)
        {
            var esiaId = obj?.id;
            if (esiaId == null)
            {
                return null;
            }
    
            return GetExternalId(esiaId);
        }
        
        
        /// <summary>
        /// Returns the value of the first "urn:esia:sbj_id" claim, or null when the token has none.
        /// </summary>
        private string GetEsiaId(JsonWebToken obj)
        {
            var claims = obj.Claims;
            foreach (var claim in claims)
            {
                if (claim.Type == "urn:esia:sbj_id")
                {
                    return claim.Value;
                }
            }
    
            return null;
        }
        
        /// <summary>
        /// Checks _cacheUser first and only then queries the repository, caching the result under
        /// the same id.
        /// </summary>
        private User GetExternalId(string externalId)
        {
            var user = _cacheUser[externalId];
            if (user != null)
            {
                return user;
            }
    
            user = _userRepository.GetExternalId(externalId);
            _cacheUser.SetValue(externalId, user);
            return user;
        }
    
    }
}
