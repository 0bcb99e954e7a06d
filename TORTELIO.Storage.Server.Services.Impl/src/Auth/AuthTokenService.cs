/*
 * Issues, checks, refreshes and deletes access tokens for user logins. Login checks a password
 * against the stored user hash, with a device hash as fallback. MultiLogin and MultiLoginAuth20
 * share MultiLoginInternal, which adds per-login attempt counting, IP filtering and an LDAP
 * fallback chosen from customer settings. Both paths let an admin switch to another user through
 * LoginAs, then register or reuse a device and build the token through GetAuthTokenEntity. Failed
 * attempts are kept in an in-memory cache keyed by login, which CheckAuthAttemptsCount reads
 * before each MultiLoginInternal password check.
 */
using System;
using System.Security.Authentication;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Validation;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.Services.Entities;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Services.Auth;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.LDap;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections.Concurrent;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Contracts.V2.Devices;
using TORTELIO.Storage.Server.Contracts.V2.Users;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
	public sealed class AuthTokenService : IAuthTokenService
	{
		readonly IAccessTokenRepository _tokenRepository;
		readonly IDeviceRepository _deviceRepository;
		readonly IUserRepository _userRepository;
		readonly IChatRepository _chatRepository;
		readonly IPasswordService _passwordService;
		readonly IApplicationRepository _applicationRepository;
		readonly IAuthService _tokenGeneratorService;
		readonly IOAuth20ServerService _oAuth20ServerService;
		readonly IDeviceManager _deviceManager;
		/// <summary>
		/// Grace period of 24 hours, used by the GetValidToken and GetAuthValidToken overloads that
		/// take no interval.
		/// </summary>
		readonly TimeSpan _defaultTokenExpirationInterval;
		readonly ICustomersService _customersService;
		readonly ICustomerSettingsService _customerSettingsService;
		readonly ILdapProviderAuthService _ldapProviderAuthService;


		readonly ILogger _logger;
		/// <summary>
		/// Failure counters keyed by credentials.Login as it stands when counting, i.e. lower-cased
		/// and possibly phone-normalized. The cache is created per service instance, so counts
		/// persist only as long as the instance is reused.
		/// </summary>
		readonly ICache<string, MethodCallIteration> _loginIterationCache;
		readonly IUserService _userService;
		readonly IIpFilterService _ipFilterService;
		readonly IUserActionService _userActionService;

		public AuthTokenService (IAccessTokenRepository tokenRepository,
			IDeviceRepository deviceRepository,
			IUserRepository userRepository,
			IChatRepository chatRepository,
			IPasswordService passwordService,
			IApplicationRepository applicationRepository,
			IAuthService tokenGeneratorService,
			IDeviceManager deviceManager,
			ICustomersService customersService,
			ILoggerFactory loggerFactory,
			ICustomerSettingsService customerSettingsService,
			ILdapProviderAuthService ldapProviderAuthService,
			IOAuth20ServerService oAuth20ServerService,
			IUserService userService,
			IIpFilterService ipFilterService,
			IUserActionService userActionService)
		{
			_logger = loggerFactory.CreateLogger<AuthTokenService> ();
			_tokenRepository = tokenRepository;
			_deviceRepository = deviceRepository;
			_userRepository = userRepository;
			_chatRepository = chatRepository;
			_passwordService = passwordService;
			_applicationRepository = applicationRepository;
			_tokenGeneratorService = tokenGeneratorService;
			_deviceManager = deviceManager;
			_defaultTokenExpirationInterval = System.TimeSpan.FromHours (24);
			_customersService = customersService;
			_customerSettingsService = customerSettingsService;
			_ldapProviderAuthService = ldapProviderAuthService;
			_oAuth20ServerService = oAuth20ServerService;

			_loginIterationCache = new Cache<string, MethodCallIteration>();
			_userService = userService;
			_ipFilterService = ipFilterService;
			_userActionService = userActionService;

		}

		/// <summary>
		/// Deletes the stored token record whatever its status or expiry.
		/// </summary>
		public void Logout (string token)
		{
			_logger.LogInformation ("Delete token by logout");
			_tokenRepository.Delete (token);
		}

		void RegisterChatSession (AuthTokenEntity tokenInfo)
		{
			var profileId = tokenInfo?.UserId;
			if (profileId != null) {
				_ = _chatRepository;
			}
		}

		/// <summary>
		/// Returns the record only when it exists, is Active and has not expired; otherwise returns
		/// null. A record is also purged once it is older than its ExpiredAt by more than
		/// expirationInterval. Example with 24h: a token that expired 30h ago is deleted, while one
		/// that expired 2h ago returns null but stays stored.
		/// </summary>
		public AccessToken GetValidToken (string token, TimeSpan expirationInterval)
		{
			var existing = _tokenRepository.Get (token);
			if (existing == null || existing.Status != AccessTokenStatus.Active || existing.ExpiredAt < DateTime.UtcNow)
			{
				// Only expiry time drives deletion, so an inactive token that has not yet expired
				// is kept.
				if (existing != null && existing.ExpiredAt < DateTime.UtcNow.Subtract (expirationInterval)) {
					_tokenRepository.Delete (token);
					_logger.LogInformation ("Delete token by GetValidToken");
				}
				return null;
			}
			return existing;
		}

		public AccessToken GetValidToken (string token)
		{
			return GetValidToken (token, _defaultTokenExpirationInterval);
		}

		public AuthTokenInfo GetAuthValidToken (string token)
		{
			return GetAuthValidToken (token, _defaultTokenExpirationInterval);
		}

		/// <summary>
		/// The result is never null; Token, User and Device are left null when their lookups fail,
		/// so callers must test Token rather than the result. Device is loaded only when the token
		/// carries a DeviceId.
		/// </summary>
		public AuthTokenInfo GetAuthValidToken (string token, TimeSpan expirationInterval)
		{
			var tokenInfo = new AuthTokenInfo ();
			tokenInfo.Token = GetValidToken (token, expirationInterval);
			if (tokenInfo.Token != null)
			{
				tokenInfo.User = _userRepository.Get (tokenInfo.Token.UserId);
			}
			if (tokenInfo.Token?.DeviceId != null)
			{
				tokenInfo.Device = _deviceRepository.Get (tokenInfo.Token.DeviceId.Value);
			}

			return tokenInfo;
		}

		/// <summary>
		/// Plain password login with no attempt counting or IP filter: it normalizes the login,
		/// finds the user and checks status and password. It then applies optional admin
		/// impersonation and issues a token bound to a device.
		/// </summary>
		public AuthTokenEntity Login (ILoginCredentials credentials)
		{
			ArgumentValidation.ThrowIfNull (credentials, nameof (credentials));

			if (string.IsNullOrEmpty (credentials.Password) && string.IsNullOrEmpty (credentials.PasswordHash))
				ArgumentValidation.ThrowIfNullOrEmpty (credentials.Password, "credentials.Password");

			// Phone-like logins are normalized first so one number typed in different formats
			// finds the same user.
			if (credentials.Login.IsPhone ())
				credentials.Login = credentials.Login.NormalizePhone();

			var user = _userRepository.Get (credentials.Login);
			if (user == null)
				throw new AuthenticationException ("Auth_UserNotExist");

			// ClientHash returned with the token is the client-supplied PasswordHash, or, when
			// only a plain password was sent, one derived from it by GetClientPassword.
			var clientHash = credentials.PasswordHash;
			// Both hashes are salted with the contact's ExternalId, so either a plain password or
			// a client-side hash can match the stored value.
			var passwordHash = _passwordService.GetHash (credentials.Password, user.Contact.ExternalId);
			string passwordHashNew = null;
			if (!string.IsNullOrEmpty (credentials.PasswordHash)) {
				passwordHashNew = _passwordService.GetHashNew (credentials.PasswordHash, user.Contact.ExternalId);
			} else {
				clientHash = _passwordService.GetClientPassword (credentials.Password);
			}
				
			
			
			// Status is checked before the password comparison, so a blocked user gets Forbidden
			// even with a wrong password.
			if (user.Status != UserStatus.ACTIVE)
				throw new ApiException (ApiStatusCode.Forbidden, "Auth_UserIsBlocked");

			// The device is read before comparing because its own PasswordHash is accepted as a
			// last fallback.
			Device device = _deviceRepository.Get (credentials.DeviceId, user.Id);

			// Accepted matches, in order: the current hash, the hash derived from the client hash,
			// two older formats (GetPasswordHash and GetHashDefault), then the device hash. An
			// older-format match rewrites the stored hash to the current format, in memory and in
			// the repository.
			if (!string.Equals (user.PasswordHash, passwordHash) && !string.Equals(user.PasswordHash, passwordHashNew))
			{
				
				var passwordHash31 = credentials.Password.GetPasswordHash();
				var passwordHashDef = _passwordService.GetHashDefault(credentials.Password, user.Contact.ExternalId);
				if (passwordHash31.Equals(user.PasswordHash) || user.PasswordHash.Equals(passwordHashDef))
				{
					user.PasswordHash = passwordHash;
					_userRepository.UpdatePassword(user.Id, passwordHash);

				}
				else if (!string.Equals(device?.PasswordHash, passwordHash))
				{
					throw new AuthenticationException("Auth_PasswordIncorrect");
				}

			}

			// Impersonation: the password was checked for the admin, and the token is issued for
			// the target. The target must exist and belong to a customer the admin administers,
			// and only a super-admin may become a super-admin.
			if (user.IsAdmin() && !string.IsNullOrEmpty(credentials.LoginAs))
			{
				var existingTo = _userRepository.Get (credentials.LoginAs);

				if (existingTo == null)
					throw new AuthenticationException ("Auth_UserNotExist");

				if (!_customersService.IsAdmin (user.Roles, existingTo.CustomerId))
					throw new AuthenticationException ("Auth_WrongCustomerId");

				if (!user.IsSuperAdmin () && existingTo.IsSuperAdmin ()) {
					throw new AuthenticationException ("Auth_AsSuperAdmin");
				}

				user = existingTo;
			}

			// The device is registered for the final user, i.e. the impersonated one when LoginAs
			// applied, and that user's id is written back into credentials for the caller.
			device = _deviceManager.GetOrAddDevice(credentials, user.Id);
			
			var tokenInfo = GetAuthTokenEntity (user, device, credentials.Ip, credentials.SystemName);
			credentials.UserId = user.Id;
			tokenInfo.ClientHash = clientHash;
			return tokenInfo;
		}

		/// <summary>
		/// Issues a token with no password check and activates the given device, so the caller must
		/// already have verified the user.
		/// </summary>
		public AuthTokenEntity LoginSms (User user, Device device)
		{
			var tokenInfo = GetAuthTokenEntity (user, device);
			_deviceManager.ActivateDevice (device.GetDeactivateRequest());

			RegisterChatSession (tokenInfo);
			return tokenInfo;
		}

		/// <summary>
		/// Every token is created under the application looked up by the key "api".
		/// </summary>
		public AuthTokenEntity GetAuthTokenEntity (User user, Device device, string ip = "", string systemName = "")
		{
			var app = _applicationRepository.Find ("api");

			var accessToken = _tokenGeneratorService.CreateToken (app, user, device, ip, systemName);

			return new AuthTokenEntity {
				Id = accessToken.Id,
				AuthToken = accessToken.Token,
				RefreshToken = accessToken.RefreshToken,
				UserId = user.Id,
				User = user,
				ExpiredAt = accessToken.ExpiredAt
			};
		}

		/// <summary>
		/// The stored record must exist and its refresh token must match, otherwise null. Status
		/// and expiry are not checked, so any record not yet purged can be refreshed. The old token
		/// is deleted before a new one is issued through LoginSms, so each token can be refreshed
		/// once.
		/// </summary>
		public AuthTokenEntity GetAuthTokenRefresh (GetAuthTokenRefreshData req)
		{
			ArgumentValidation.ThrowIfNull (req, nameof (req));

			var accessToken = _tokenRepository.Get (req.AuthToken);
			if (accessToken == null || accessToken.RefreshToken != req.RefreshToken)
				return null;

			_logger.LogInformation ("Delete token by GetAuthTokenRefresh");
			_tokenRepository.Delete (req.AuthToken);
			var user = _userRepository.Get (accessToken.UserId);
			// A token with no DeviceId passes -1 to the device lookup instead of null.
			var device = _deviceRepository.Get (accessToken.DeviceId ?? -1);
			return LoginSms (user, device);
		}

		/// <summary>
		/// hash starts as the client-supplied PasswordHash. MultiLoginInternal replaces it with a
		/// derived client hash when a plain password was checked locally.
		/// </summary>
		public AuthTokenEntity MultiLogin (ILoginCredentials credentials)
		{
			var hash = credentials.PasswordHash;
			var user = MultiLoginInternal(credentials, ref hash);
			
			var device = _deviceManager.GetOrAddDevice(credentials, user.Id);

			var tokenInfo = GetAuthTokenEntity(user, device, credentials.Ip, credentials.SystemName);
			credentials.UserId = user.Id;
			tokenInfo.ClientHash = hash;
			return tokenInfo;
		}

		/// <summary>
		/// Runs the same checks but issues the token through the OAuth 2.0 service for the given
		/// application; no device is registered and the client hash is dropped.
		/// </summary>
		public AccessToken MultiLoginAuth20 (ILoginCredentials credentials, Application application)
		{
			var hash = credentials.PasswordHash;
			var user = MultiLoginInternal(credentials, ref hash);

			return _oAuth20ServerService.CreateToken(user, application);
		}

		/// <summary>
		/// Order: validate input, lower-case the login, look up the user, check the attempt limit,
		/// pick an LDAP customer for unknown users, filter by IP, try the local password, fall back
		/// to LDAP, then apply impersonation. Most rejections increment the failure counter. The
		/// first IP check, a missing customer and the admin-target and customer checks do not.
		/// </summary>
		User MultiLoginInternal (ILoginCredentials credentials, ref string clientHash)
		{
			ArgumentValidation.ThrowIfNull (credentials?.Login, "Login");
			if(credentials?.Password == null && credentials?.PasswordHash == null)
				ArgumentValidation.ThrowIfNull(credentials?.Password, "Password");
			
			ArgumentValidation.ThrowIfNull(credentials?.DeviceId, "DeviceId");
			if (string.IsNullOrEmpty(credentials.ApplicationType))
				credentials.ApplicationType = "empty";

			// Lower-casing here makes both the lookup and the cache key case-insensitive.
			credentials.Login = credentials.Login.ToLowerInvariant();
			var user = GetUser(credentials);

			// The limit is checked before any password comparison, so a locked-out login is
			// refused even with the right password.
			CheckAuthAttemptsCount(credentials, user);

			CustomerWithSettings customerWithSettings = null;

			// For an unknown login, the customer whose LDAP may know the user comes from
			// CustomerCode matched case-insensitively to Company. Without a code, it is the single
			// customer with LDAP enabled. Example: two LDAP customers and no code give
			// PreconditionRequied; none leads to Auth_UserNotExist.
			if (user == null)
			{
				var customerWithSetting = _customerSettingsService.GetAll().ToList();
				var ldapSettings = customerWithSetting.Count(x => x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled);

				if (string.IsNullOrEmpty(credentials.CustomerCode) && ldapSettings > 1)
				{
					IncrementErrorAuthAttemptsCount(credentials);
					throw new ApiException(ApiStatusCode.PreconditionRequied, $"User not found and Ldap {ldapSettings}");
				}
				if (!string.IsNullOrEmpty(credentials.CustomerCode))
				{
					customerWithSettings = customerWithSetting.FirstOrDefault(x => string.Equals(x.Customer.Company, credentials.CustomerCode, StringComparison.InvariantCultureIgnoreCase));
				}
				else
				{
					if (ldapSettings == 1)
					{
						customerWithSettings = customerWithSetting.First(x => x?.Settings?.Ldap != null && x.Settings.Ldap.Enabled);
					}
				}
			}

			if (user != null)
			{
				if (!_ipFilterService.CheckIp(user, credentials.Ip))
				{
					throw new AuthenticationException("Auth_PasswordIncorrect");
				}
			}
			// A known user tries the local password first and reaches LDAP only when that fails;
			// AuthByPassword throws for inactive users instead of returning false.
			if (user == null || !AuthByPassword(credentials, user, ref clientHash))
			{
				CustomerSettingDataModel customerSetting = null;
				Customer customer = null;

				if (user != null)
				{
					customer = _customersService.Get(user.CustomerId);
					if (customer == null)
					{
						throw new ApiException(ApiStatusCode.NotFound, $"Customer not found {user.CustomerId}, for user {user.Id}");
					}

					// With IsParentSettings, settings come from the direct parent, one level up
					// only.
					if (customer.IsParentSettings)
					{
						if (customer.ParentId != null)
						{
							customer = _customersService.Get(customer.ParentId.Value);
						}
					}

					customerSetting = _customerSettingsService.Get(customer.Id);
				}
				else if (customerWithSettings != null)
				{
					customer = customerWithSettings.Customer;
					customerSetting = customerWithSettings.Settings;
				}

				if (customerSetting != null && customerSetting.Ldap.Enabled)
				{
					try
					{
						// LDAP uses LoginLdap when given, else the normalized login. The returned
						// user is reloaded by id and filtered by IP again. Any exception here,
						// that IP rejection included, counts as a failed attempt and is rethrown
						// after logging.
						string login = credentials.LoginLdap ?? credentials.Login;
						if (user != null)
						{
							user.ApiContext = credentials.ApiContext;
						}

						var ldapUser = _ldapProviderAuthService.Login(login, credentials.Password, customerSetting.Ldap, customer, user);
						if (ldapUser != null)
						{
							user = _userRepository.Get(ldapUser.Id);
							if (user != null)
							{
								if (!_ipFilterService.CheckIp(user, credentials.Ip))
								{
									throw new AuthenticationException("Auth_PasswordIncorrect");
								}
							}
						}
						_logger.LogInformation($"Login process with LDAP for credential:{login}; {user?.Id};{user?.Name}");

					}
					catch (Exception ex)
					{
						IncrementErrorAuthAttemptsCount(credentials);
						_logger.LogError(ex, credentials.Login + ";" + ex.Message);
						throw;
					}
				}
				else
				{
					if (user != null)
					{
						IncrementErrorAuthAttemptsCount(credentials);
						// When the caller supplies an action type, the failed password is also
						// recorded as a user action carrying the API context.
						if (credentials.UserActionType.HasValue)
						{
							_userActionService.Save(new List<UserActionData>()
							{
								new UserActionData()
								{
									Date = DateTime.UtcNow,
									EntityType = EntityTypes.User,
									Type = (UserActionType)credentials.UserActionType.Value,
									UserId = user.Id,
									Description = "Ошибка авторизации",
									Obj = new UserActionJsonBase()
									{
										Context = credentials.ApiContext
									}
								}
							});
						}
						throw new AuthenticationException("Auth_PasswordIncorrect");
					}
					else
					{
						IncrementErrorAuthAttemptsCount(credentials);
						throw new AuthenticationException("Auth_UserNotExist");

					}
				}

			}

			// Reached with null when LDAP returned no user for a login unknown locally.
			if (user == null)
			{
				IncrementErrorAuthAttemptsCount(credentials);
				throw new AuthenticationException("Auth_PasswordIncorrect");
			}

			// Unlike Login, this path refuses any admin as the impersonation target, not only
			// super-admins.
			if (user.IsAdmin() && !string.IsNullOrEmpty(credentials.LoginAs))
			{
				var existingTo = _userRepository.Get(credentials.LoginAs);

				if (existingTo == null)
				{
					IncrementErrorAuthAttemptsCount(credentials);
					throw new AuthenticationException("Auth_UserNotExist");
				}

				if (existingTo.IsAdmin())
				{
					throw new AuthenticationException("Can't login as by admin type user");
				}

				if (!_customersService.IsAdmin(user.Roles, existingTo.CustomerId))
					throw new AuthenticationException("Auth_WrongCustomerId");

				user = existingTo;
			}

			return user;
		}

		/// <summary>
		/// No cache entry means no recorded failures. An unknown user is refused after more than 5.
		/// A known user whose customer enables PassEnterCount is blocked once failures reach Count:
		/// with Count 3 and 3 failures, 2 &lt; 3 holds, so the status becomes
		/// BLOCKED_TOO_MANY_PASS_ATTEMPTS and TooManyRequests is thrown.
		/// </summary>
		void CheckAuthAttemptsCount(ILoginCredentials credentials, User user)
		{
			var login = credentials.Login;
			var lastAttempts = _loginIterationCache[login];
			if (lastAttempts == null)
				return;

			if (user == null && lastAttempts.Count > 5)
				throw new ApiException(ApiStatusCode.TooManyRequests, ErrorCodes.AuthenticationErrors.ToManyRequests,
					"User try auth to many times: " + login);

			if (user != null)
			{
				var customerSetting = _customerSettingsService.Get(user.CustomerId);
				if (customerSetting?.PassEnterCount?.Enabled == true &&
				    customerSetting.PassEnterCount.Count - 1 < lastAttempts.Count)
				{
					_userService.ChangeStatus(user.Id, UserStatus.BLOCKED_TOO_MANY_PASS_ATTEMPTS);
					throw new ApiException(ApiStatusCode.TooManyRequests, ErrorCodes.AuthenticationErrors.ToManyRequests,
						"User try auth to many times: " + login);
				}
			}
		}

		/// <summary>
		/// SetValue runs only when the counter is created; later failures increment the same stored
		/// object without re-storing it.
		/// </summary>
		void IncrementErrorAuthAttemptsCount(ILoginCredentials credentials)
		{
			var login = credentials.Login;
			var attempts = _loginIterationCache[login];
			if (attempts == null)
			{
				attempts = new MethodCallIteration(login);
				_loginIterationCache.SetValue(login, attempts, 60);
			}

			attempts.Increment();
		}

		/// <summary>
		/// Looks the login up as a user login, then as an email. When nothing matches and the login
		/// looks like a phone, credentials.Login is normalized without a new lookup. That changed
		/// value then feeds the cache key and the LDAP login.
		/// </summary>
		User GetUser(ILoginCredentials credentials)
		{
			var user = _userRepository.Get(credentials.Login);
			if (user == null)
				_userRepository.Get(credentials.Login.ToLowerInvariant());

			if (user == null)
			{
				user = _userRepository.GetByEmail(credentials.Login);
			}

			if (user == null && credentials.Login.IsPhone())
				credentials.Login = credentials.Login.NormalizePhone();
			return user;
		}


		/// <summary>
		/// Returns false only on a password mismatch; an inactive user throws Forbidden instead. A
		/// CryptedPassword is base64-decoded and decrypted to replace Password before any hashing.
		/// </summary>
		bool AuthByPassword(ILoginCredentials credentials, User user, ref string clientHash)
		{
			if (user.Status != UserStatus.ACTIVE)
				throw new ApiException(ApiStatusCode.Forbidden, "Auth_UserIsBlocked");

			if (!string.IsNullOrEmpty(credentials.CryptedPassword))
			{
				var source = Convert.FromBase64String(credentials.CryptedPassword);
				credentials.Password = _oAuth20ServerService.DeCrypt(source);
			}

			var passwordHash = _passwordService.GetHash(credentials.Password, user.Contact.ExternalId);
			string passwordHashNew = null;
			if (!string.IsNullOrEmpty(credentials.PasswordHash))
			{
				passwordHashNew = _passwordService.GetHashNew(credentials.PasswordHash, user.Contact.ExternalId);
			}
			else
			{
				clientHash = _passwordService.GetClientPassword(credentials.Password);
			}


			var device = _deviceRepository.Get (credentials.DeviceId, user.Id);

			// Beyond the Login checks, a plain-password request also passes when the stored hash
			// equals the derived client hash. Failed attempts return false so the caller can try
			// LDAP.
			if (!string.Equals (user.PasswordHash, passwordHash) && !(string.IsNullOrEmpty(credentials.PasswordHash) && string.Equals(user.PasswordHash, clientHash)) && !string.Equals(user.PasswordHash, passwordHashNew))
			{
				var passwordHash31 = credentials.Password.GetPasswordHash();
				var passwordHashDef = _passwordService.GetHashDefault(credentials.Password, user.Contact.ExternalId);
				if (passwordHash31.Equals(user.PasswordHash) || user.PasswordHash.Equals(passwordHashDef))
				{
					user.PasswordHash = passwordHash;
					_userRepository.UpdatePassword(user.Id, passwordHash);

				}
				else if (!string.Equals(device?.PasswordHash, passwordHash))
				{
					return false;
				}
			}

			return true;
		}
	}
}
