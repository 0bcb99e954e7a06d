/*
 * Declares an authenticated controller under api/v2/UserSettings that receives a user repository
 * and a user settings service through its constructor and exposes no actions of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Settings;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    [Authorize]
    [Route("api/v2/[controller]")]
    public class UserSettingsController : BaseControllerV2
    {
        private IUserRepository _userRepository;
        private readonly IUserSettingsService _userSettingsService;

        public UserSettingsController(IUserRepository userRepository, IUserSettingsService userSettingsService)
        {
            _userRepository = userRepository;
            _userSettingsService = userSettingsService;
        }
    }
}
