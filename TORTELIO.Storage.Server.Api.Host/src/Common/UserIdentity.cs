using System.Security.Principal;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	/// <summary>
	/// Identity built by BasicAuthenticationHandler from an access token; authenticated while the
	/// token's status is Valid.
	/// </summary>
	public class UserIdentity : IIdentity
	{
		private readonly IDeviceRepository _deviceRepository;
		private Device _device;

		public UserIdentity(AccessToken accessToken, User user, IDeviceRepository deviceRepository, ApiContext apiContext)
		{
			AccessToken = accessToken;
			User = user;
			ApiContext = apiContext;
			_deviceRepository = deviceRepository;
		}

		public string AuthenticationType => "Jwt";

		public bool IsAuthenticated => AccessToken != null && AccessToken.Status == AccessTokenStatus.Active;

		public long UserId => AccessToken.UserId;

		public string Name => User?.Name;

		public User User { get; }

		public AccessToken AccessToken { get; }

		public ApiContext ApiContext { get; }

		/// <summary>
		/// Loaded once from the repository on first read; without a DeviceId there is none.
		/// </summary>
		public Device Device
		{
			get
			{
				if (_device == null && AccessToken?.DeviceId != null)
					_device = _deviceRepository.Get((long)AccessToken.DeviceId);
				return _device;
			}
		}
	}
}
