/*
 * Serves per-device client settings, plus common settings that only a super admin may read or
 * change. Get builds a DeviceSettingsResponse from message settings, module URLs, module access
 * and the caller's stored user settings. It caches that response for 60 seconds under the user id,
 * or under -1 for anonymous callers. Save writes the caller's device settings and clears the whole
 * cache, so the next Get of any user rebuilds its response. The setssl action rewrites the scheme
 * of a fixed set of stored service URLs through ReplaceSslUrl.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Settings;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Services.UserActions;
using System;
using System.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class SettingsController : BaseController
    {
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserActionService _actionService;
        /// <summary>
        /// Lifetime, in seconds, of each cached settings response.
        /// </summary>
        private const int CacheTimeSeconds = 60;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IModuleAccessService _moduleAccessService;
        private readonly IModuleUrlDataService _moduleUrlDataService;
        private readonly ICache<string, DeviceSettingsResponse> _cache;
        private readonly ICommonSettingsService _commonSettingsService;
        
        public SettingsController(IUserSettingsService userSettingsService, IUserActionService actionService, IMessageSettingsService messageSettingsService,
            ICache<string, DeviceSettingsResponse> cache, IModuleAccessService moduleAccessService, IModuleUrlDataService moduleUrlDataService, ICommonSettingsService commonSettingsService)
        {
            _userSettingsService = userSettingsService;
            _actionService = actionService;
            _messageSettingsService = messageSettingsService;
            _cache = cache;
            _moduleAccessService = moduleAccessService;
            _moduleUrlDataService = moduleUrlDataService;
            _commonSettingsService = commonSettingsService;
        }

        /// <summary>
        /// Open to anonymous callers, so the identity and its user may be null. All anonymous
        /// callers share the cache key "-1" and get only the user-independent part.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public object Get()
        {
            var identity = CurrentIdentity;
            var user = identity?.User;
            var key = user?.Id ?? -1;
            var settings = _cache[key.ToString()];

            // A cached response is returned as is, so changes to message settings or module access
            // show only after the entry expires or Save clears the cache.
            if (settings != null)
            {
                return settings;
            }

            var deviceSettingsResponse = GetDeviceSettingsResponse(user);
            deviceSettingsResponse.AuthType = ContainerExtensions.EsiaType;
            deviceSettingsResponse.AppType = _messageSettingsService.GetDefault(MessageKeys.AppType, MessageKeys.AppTypeDefault);          
			
            // The isCrypt setting defaults to "false"; a value that bool.TryParse cannot read
            // leaves IsCrypt at its default.
            if (bool.TryParse(_messageSettingsService.GetDefault("isCrypt", "false"), out var isCrypt))
            {
                deviceSettingsResponse.IsCrypt = isCrypt;
            }

            if (user != null)
            {
                var userSetting = _userSettingsService.Get(user, identity.Device);
                var adminUrl = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
                // The leading slash makes "/profile" replace any path in the admin URL, keeping
                // only its scheme, host and port.
                deviceSettingsResponse.ProfileUrl = new Service<string>(new Uri(new Uri(adminUrl), $"/profile").AbsoluteUri);
                // Tabs stay null when the stored settings have none.
                deviceSettingsResponse.Tabs = userSetting.Tabs?.Select(x => x.Map()).ToList();
                deviceSettingsResponse.Support = userSetting.Support;
                deviceSettingsResponse.DeviceSettings = new DeviceSettingDataModel
                {
                    SoundNotifications = userSetting.DeviceSettings.SoundNotifications,
                    PushNotifications = userSetting.DeviceSettings.PushNotifications
                };
                
                // Keeps the empty UserTimezone set by GetDeviceSettingsResponse when the user has
                // no stored timezone.
                if (userSetting.Timezone != null)
                {
                    deviceSettingsResponse.Timezone = userSetting.Timezone;
                }
                
                var modules = _moduleAccessService.GetUserAccess(user.Id);
                deviceSettingsResponse.ModuleSettings.ModulesAccess = modules.Select(x=>x.ToString()).ToList();
            }

            _cache.SetValue(key.ToString(), deviceSettingsResponse, CacheTimeSeconds);
            return deviceSettingsResponse;
        }

        /// <summary>
        /// Builds the part of the response that does not need stored user settings. That covers
        /// document and site URLs, module URLs for the user's culture (Ru when the user or culture
        /// is missing), and an empty module-access list for Get to fill. UserId is -1 for anonymous
        /// callers.
        /// </summary>
        private DeviceSettingsResponse GetDeviceSettingsResponse(Contracts.Models.User user)
        {
            var documentUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);
            var downloadUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            var deviceSettingsResponse = new DeviceSettingsResponse
            {
                UserId = user?.Id ?? -1,
                Timezone = new UserTimezone(),
                DocumentServer = new Service<string>(documentUrl),
                WebSite = new Service<string>(downloadUrl),
                ModuleSettings = new ModuleSettingsDataModel
                {
                    ModulesAccess = new System.Collections.Generic.List<string>(),
                    ModuleUrls = _moduleUrlDataService.GetModuleUrls(user?.Culture ?? CultureConst.Ru, user).ToList()
                },
                ExternalLinkSettings = new ExternalLinkSettingsModel
                {
                    IsEnabled = _messageSettingsService.GetDefault(MessageKeys.LockExternalLink, (string)null) == null
                }
            };
           
            return deviceSettingsResponse;
        }

        [HttpPost]
        public bool Save([FromBody] DeviceSettingsResponse response)
        {
            if (response == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest);
            }

            var identity = CurrentIdentity;
            var user = identity.User;
            var userSetting = _userSettingsService.Get(user, identity.Device);
            userSetting.UserId = user.Id;
            userSetting.CustomerId = user.CustomerId;
            // A missing timezone keeps the stored one rather than clearing it.
            userSetting.Timezone = response.Timezone ?? userSetting.Timezone;

            // Device settings are replaced only when sent; otherwise the stored values stay.
            if (response.DeviceSettings != null)
            {
                userSetting.DeviceSettings = new DeviceSettingData
                {
                    SoundNotifications = response.DeviceSettings?.SoundNotifications,
                    PushNotifications =  response.DeviceSettings?.PushNotifications
                };
            }

            // The action is logged before the settings are saved, with the whole request body
            // attached.
            _actionService.LogUserActions(user.Id, UserActionType.DeviceSettingSave, response, "Сохранил настройки устройства", default(EntityTypes));

            _userSettingsService.Save(user, identity.Device, userSetting);

            // Clears every cached entry, not just this user's, so no stale response survives the
            // save.
            _cache.Clear();
           
            return true;
        }

        [HttpGet]
        [Route("common")]
        public IActionResult GetCommonSettings()
        {
            // Both common-settings actions throw AccessDenied for anyone but a super admin.
            if (!CurrentUser.IsSuperAdmin())
                throw new ApiException(ApiStatusCode.AccessDenied, ApiExceptionCode.NotAccessException, "NoRights");
            return Ok(_commonSettingsService.GetSettings());
        }

        [HttpPost]
        [Route("common")]
        public IActionResult SaveCommonSettings([FromBody] CommonSettingsDataContainer container)
        {
            if (!CurrentUser.IsSuperAdmin())
                throw new ApiException(ApiStatusCode.AccessDenied, ApiExceptionCode.NotAccessException, "NoRights");
            _commonSettingsService.Save(container);
            return Ok();
        }

        /// <summary>
        /// This GET changes stored settings: value true moves each listed URL to https, and false
        /// moves it back to http.
        /// </summary>
        [HttpGet]
        [Route("setssl")]
        public IActionResult SaveCommonSettings([FromQuery] bool value)
        {
            if (!CurrentUser.IsSuperAdmin())
                throw new ApiException(ApiStatusCode.AccessDenied, ApiExceptionCode.NotAccessException, "NoRights");

            ReplaceSslUrl(MessageKeys.DrawUrl, value);
            ReplaceSslUrl(MessageKeys.ApiUrl, value);
            ReplaceSslUrl(MessageKeys.SiteUrl, value);
            ReplaceSslUrl(MessageKeys.DocumentServerUrl, value);
            ReplaceSslUrl(MessageKeys.AdminUrl, value);
            ReplaceSslUrl(MessageKeys.MailUrl, value);
            ReplaceSslUrl(MessageKeys.CalendarUrl, value);
            ReplaceSslUrl(MessageKeys.ContactsUrl, value);

            return Ok();
        }

        private void ReplaceSslUrl(string key, bool ssl)
        {
            var urlData = _messageSettingsService.Get(key);
            if (ssl && urlData.StartsWith("http://"))
            {
                _messageSettingsService.Add(key, urlData.Replace("http://", "https://"), "");
            }

            if (!ssl && urlData.StartsWith("https://"))
            {
                _messageSettingsService.Add(key, urlData.Replace("https://", "http://"), "");
            }
        }
    }
}
