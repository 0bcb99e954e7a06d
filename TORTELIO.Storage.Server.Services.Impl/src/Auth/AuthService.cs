/*
 * Issues and checks access tokens. A password login or a CreateToken call makes a token through
 * AddToken, and a token login checks status and expiry. A refresh retires the old token before
 * adding a new one for the same user, application and device. Tokens can also be deleted, disabled
 * by their owner or an admin, or marked expired in bulk through the repository.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Exceptions;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Access tokens of the "AccessTokens" table: a token lives 24 hours and is then refreshed
    /// with its refresh token into a new one.
    /// </summary>
    public class AuthService : IAuthService
    {
        /// <summary>
        /// Added to UtcNow in AddToken; Login(string) later compares against the resulting
        /// ExpiredAt.
        /// </summary>
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);

        private readonly IAccessTokenRepository _tokenRepository;
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;

        public AuthService(IAccessTokenRepository tokenRepository, IUserRepository userRepository, IPasswordService passwordService)
        {
            _tokenRepository = tokenRepository;
            _userRepository = userRepository;
            _passwordService = passwordService;
        }

        public AccessToken Login(Application application, string login, string password)
        {
            return Login(application, login, password, null);
        }

        public AccessToken Login(Application application, string login, string password, Device device)
        {
            // Checks run in a fixed order: unknown login, then non-Active status, then wrong
            // password. So a disabled user gets the status error even with a wrong password.
            var user = _userRepository.Get(login) ?? throw new UserNotFoundException(login);
            if (user.Status != UserStatus.Active)
                throw new UserDisabledException(user);
            // The hash takes the contact's ExternalId as second argument, the same value
            // RegistrationService.AddUserByAdmin passes when it stores the hash.
            if (user.PasswordHash != _passwordService.GetHash(password, user.Contact?.ExternalId))
                throw new AuthenticationException("Auth_PasswordIncorrect");

            return CreateToken(application, user, device);
        }

        /// <summary>
        /// The stored token; an unknown or disabled one throws TokenNotFoundException, an expired
        /// one TokenExpiredException.
        /// </summary>
        public AccessToken Login(string token)
        {
            var accessToken = _tokenRepository.Get(token);
            if (accessToken == null || accessToken.Status != AccessTokenStatus.Active)
                throw new TokenNotFoundException();
            // Only a time strictly earlier than now fails, so a token whose ExpiredAt equals the
            // current time still passes. Nothing here extends the expiry.
            if (accessToken.ExpiredAt < DateTime.UtcNow)
                throw new TokenExpiredException();

            return accessToken;
        }

        /// <summary>
        /// A new token for the same user, application and device; the old one is marked Refreshed.
        /// </summary>
        public AccessToken RefreshToken(string token, string refreshToken)
        {
            var accessToken = _tokenRepository.Get(token);
            // The refresh token must match exactly. ExpiredAt is not checked, so an Active token
            // past its 24 hours can still be refreshed.
            if (accessToken == null || accessToken.Status != AccessTokenStatus.Active || accessToken.RefreshToken != refreshToken)
                throw new TokenNotFoundException();

            // Marking the old token Refreshed before adding the new one lets each refresh token
            // work once. A second try finds a non-Active token and throws TokenNotFoundException.
            accessToken.Status = AccessTokenStatus.Refreshed;
            _tokenRepository.Update(accessToken);

            // The new token copies Ip and SystemName from the old one.
            return AddToken(accessToken.UserId, accessToken.ApplicationId, accessToken.DeviceId, accessToken.Ip, accessToken.SystemName);
        }

        public void Logout(string token)
        {
            _tokenRepository.Delete(token);
        }

        public void MarkActiveTokensAsExpired(long userId)
        {
            _tokenRepository.MarkActiveTokensAsExpired(userId);
        }

        public AccessToken CreateToken(Application application, User user, Device device, string ip = "", string serviceName = "")
        {
            // A null application gives ApplicationId 0 and a null device gives a null DeviceId;
            // serviceName is stored as SystemName.
            return AddToken(user.Id, application?.Id ?? 0, device?.Id, ip, serviceName);
        }

        /// <summary>
        /// A user closes his own sessions, an admin those of other users too (as CloseSessions
        /// allows).
        /// </summary>
        public void DisableToken(long tokenId, User user)
        {
            var accessToken = _tokenRepository.Get(tokenId);
            // An unknown id is ignored quietly rather than reported.
            if (accessToken == null)
                return;

            if (accessToken.UserId != user.Id && !user.IsAdmin())
                throw new ApiException(ApiStatusCode.NotAcceptable, "NoRights");

            // Login(string) rejects a Disabled token with TokenNotFoundException.
            accessToken.Status = AccessTokenStatus.Disabled;
            _tokenRepository.Update(accessToken);
        }

        public IEnumerable<AccessToken> GetActiveTokens(long userId)
        {
            return _tokenRepository.GetActiveTokens(userId);
        }

        private AccessToken AddToken(long userId, int applicationId, long? deviceId, string ip, string systemName)
        {
            var accessToken = new AccessToken
            {
                UserId = userId,
                ApplicationId = applicationId,
                DeviceId = deviceId,
                Status = AccessTokenStatus.Active,
                Token = Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                ExpiredAt = DateTime.UtcNow.Add(TokenLifetime),
                Ip = ip,
                SystemName = systemName,
                Timestamp = DateTime.UtcNow
            };
            // Token and RefreshToken come from two separate Guids, 32 hex digits each. A null id
            // from Add leaves Id at 0.
            accessToken.Id = _tokenRepository.Add(accessToken) ?? 0;
            return accessToken;
        }
    }
}
