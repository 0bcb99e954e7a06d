/*
 * Represents a caller built from an access token and its user, along with the caller's IP and
 * device. The device is fetched from the repository on first read and cached for later reads.
 */
using System.Security.Principal;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Sso.Api.Host.Common
{
    /// <summary>
    /// Identity built from an access token; IsAuthenticated only holds when the token exists and
    /// its status is Active.
    /// </summary>
    public class UserIdentity : IIdentity
    {
        private readonly IDeviceRepository _deviceRepository;
        private readonly string _authenticationType;
        private readonly AccessToken _accessToken;

        private User _user;
        private Device _device;

        private string _ipAddress;
        public string Ip
        {
            // A missing IP reads as an empty string, never null.
            get { return _ipAddress ?? string.Empty; }
        }

        public UserIdentity(AccessToken accessToken, User user, IDeviceRepository deviceRepository, string ipAddress = null)
        {
            _authenticationType = "Jwt";
            _accessToken = accessToken;
            _user        = user;
            _deviceRepository = deviceRepository;
            _ipAddress = ipAddress;
        }

        public string AuthenticationType => _authenticationType;

        public bool IsAuthenticated => _accessToken != null && _accessToken.Status == AccessTokenStatus.Active;

        /// <summary>
        /// Read from the token, not from User, so it is set even when no User object was supplied.
        /// </summary>
        public long UserId => _accessToken.UserId;

        public string Name => User?.Name ?? null;

        public User User => _user;

        public Device Device
        {
            get
            {
                // Loads only when the token names a device; if the repository returns null, the
                // lookup is repeated on the next read.
                if (_device == null && _accessToken?.DeviceId != null)
                    _device = _deviceRepository.Get((long)_accessToken.DeviceId);

                return _device;
            }
        }

        public AccessToken AccessToken => _accessToken;
    }
}
