/*
 * Issues OAuth 2.0 bearer tokens from form-encoded requests for three grant types:
 * authorization_code, password and refresh_token. Every request must first carry grant_type,
 * client_id and client_secret. The client is authenticated against the clients repository before
 * the grant is dispatched, so refresh requests need client credentials too. Code and password
 * grants look up the client's application and get tokens from the OAuth server service or the auth
 * token service, while refresh grants go to RefreshToken. Failures return 400 with an OAuth-style
 * error value.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using System;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    [Route("api/v2/[controller]")]
    [ApiController]
    public class OAuth20Controller : Controller
    {
        private readonly IClientsRepository _clientsRepository;
        private readonly IOAuth20ServerService _oAuth20ServerService;
        private readonly IApplicationRepository _applicationRepository;
        private readonly Contracts.Services.IAuthTokenService _authTokenService;

        public OAuth20Controller(IClientsRepository clientsRepository, IOAuth20ServerService oAuth20ServerService, IApplicationRepository applicationRepository,
            Contracts.Services.IAuthTokenService authTokenService)
        {
            _clientsRepository = clientsRepository;
            _oAuth20ServerService = oAuth20ServerService;
            _applicationRepository = applicationRepository;
            _authTokenService = authTokenService;
        }

        [HttpPost]
        [Route("token")]
        [Consumes("application/x-www-form-urlencoded")]
        public IActionResult Token([FromForm] IFormCollection collection)
        {
            if (!collection.TryGetValue("grant_type", out var grant) || string.IsNullOrEmpty(grant))
                return BadRequest(new { error = "invalid_request" });

            if (!collection.TryGetValue("client_id", out var clientId) || string.IsNullOrEmpty(clientId))
                return BadRequest(new { error = "invalid_request" });

            if (!collection.TryGetValue("client_secret", out var clientSecret) || string.IsNullOrEmpty(clientSecret))
                return BadRequest(new { error = "invalid_request" });

            AuthClient client = _clientsRepository.GetByClientId(clientId);

            if (client == null)
                return BadRequest(new { error = "invalid_client" });

            // The secret is compared by plain string equality with the stored value, and a
            // mismatch is reported as invalid_grant.
            if (client.ClientSecret != clientSecret)
                return BadRequest(new { error = "invalid_grant" });

            // Refresh is dispatched before the application lookup, since that path never uses the
            // application.
            if (grant == "refresh_token")
                return RefreshToken(collection);

            // One lookup serves both remaining grants, so an unsupported grant type still performs
            // it before reaching the final error.
            Application application = _applicationRepository.Find(client.ApplicationKey);

            if (grant == "authorization_code")
            {
                if (!collection.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
                    return BadRequest(new { error = "invalid_request" });

                AuthorizationCode entity = _clientsRepository.GetCode(code);

                // A code issued to a different client is rejected exactly like an unknown code, so
                // a code can only be redeemed by its own client.
                if (entity == null || entity.ClientId != client.ClientId)
                    return BadRequest(new { error = "invalid_grant" });

                // Codes live five minutes from their Timestamp, compared in UTC. A code stamped at
                // T passes at T+4 min; at T+6 min it is deleted and invalid_grant is returned.
                if (entity.Timestamp.AddMinutes(5) < DateTime.UtcNow)
                {
                    _clientsRepository.DeleteCode(code);
                    return BadRequest(new { error = "invalid_grant" });
                }

                AccessToken token = _oAuth20ServerService.CreateToken(entity.UserId, application);
                // The code is deleted only after the token is created, which makes it single-use.
                // If CreateToken throws, the code stays redeemable until it expires.
                _clientsRepository.DeleteCode(code);
                return Ok(new { access_token = token.Token, token_type = "bearer", expires_in = _oAuth20ServerService.AccessTokenExpiration(), refresh_token = token.RefreshToken });
            }

            if (grant == "password")
            {
                // Unlike the other checks, a missing user name or password reports the field name
                // itself as the error value.
                if (!collection.TryGetValue("user_name", out var userName) || string.IsNullOrEmpty(userName))
                    return BadRequest(new { error = "user_name" });

                if (!collection.TryGetValue("password", out var password) || string.IsNullOrEmpty(password))
                    return BadRequest(new { error = "password" });

                // Each password login gets a fresh random DeviceId, and the API context and client
                // IP are taken from the current HTTP request.
                AccessToken token = _authTokenService.MultiLoginAuth20(new LoginRequest
                {
                    Login = userName,
                    Password = password,
                    DeviceId = Guid.NewGuid().ToString(),
                    ApiContext = Request.GetApiContext(),
                    Ip = Request.GetIp(),
                    UserActionType = 263
                }, application);

                return Ok(new { access_token = token.Token, token_type = "bearer", expires_in = _oAuth20ServerService.AccessTokenExpiration(), refresh_token = token.RefreshToken });
            }

            return BadRequest(new { error = "unsupported_grant_type" });
        }

        /// <summary>
        /// Handles the refresh_token grant after Token has authenticated the client. The service
        /// decides validity and supplies both new tokens; on failure its error is returned under an
        /// errors key.
        /// </summary>
        private IActionResult RefreshToken(IFormCollection collection)
        {
            if (!collection.TryGetValue("refresh_token", out var token) || string.IsNullOrEmpty(token))
                return BadRequest(new { error = "invalid_request" });

            if (_oAuth20ServerService.TryRefreshToken(token, out var tokens, out var error))
                return Ok(new { access_token = tokens.AccessToken, token_type = "bearer", expires_in = _oAuth20ServerService.AccessTokenExpiration(), refresh_token = tokens.RefreshToken });

            return BadRequest(new { errors = error });
        }
    }
}
