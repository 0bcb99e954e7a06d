/*
 * Builds the list of modules a client can open, each with its address, a title for the caller's
 * culture, an icon and whether the user may use it. GetModuleUrls loads the user's module access
 * once, then walks the fixed ModuleList table in order. For each module it reads display data from
 * a message setting holding JSON, and reads the address through GetDefault with the module's URL
 * key and fallback. It then marks access by matching the module against the user's access list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Settings
{
    /// <summary>
    /// The modules that have an application (ModuleKeys), at the address of their message setting.
    /// Icon and names by culture come from the message setting "module.{name}" (a
    /// ModuleUrlDataContainer as JSON); without it the title is the module's name.
    /// </summary>
    public class ModuleUrlDataService : IModuleUrlDataService
    {
        /// <summary>
        /// Fixed table that also sets the output order. Name keys both the display setting and the
        /// result, Module is matched against the user's access, and UrlKey with UrlDefault go to
        /// GetDefault for the address. A module missing from this table is never returned.
        /// </summary>
        private static readonly (string Name, Modules Module, string UrlKey, string UrlDefault)[] ModuleList =
        {
            (ModuleKeys.Mail, Modules.Mail, MessageKeys.MailUrl, MessageKeys.MailUrlDefault),
            (ModuleKeys.Calendar, Modules.Calendar, MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault),
            (ModuleKeys.Draw, Modules.Draw, MessageKeys.DrawUrl, MessageKeys.DrawDefault),
            (ModuleKeys.Payments, Modules.Payments, MessageKeys.PaymentsUrl, MessageKeys.PaymentsDefault),
            (ModuleKeys.Contacts, Modules.Contacts, MessageKeys.ContactsUrl, MessageKeys.ContactsUrlDefault),
            (ModuleKeys.Projects, Modules.Projects, MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault)
        };

        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IModuleAccessService _moduleAccessService;

        public ModuleUrlDataService(IMessageSettingsService messageSettingsService, IModuleAccessService moduleAccessService)
        {
            _messageSettingsService = messageSettingsService;
            _moduleAccessService = moduleAccessService;
        }

        /// <summary>
        /// Without a user every module is listed without access.
        /// </summary>
        public IEnumerable<ModuleUrl> GetModuleUrls(string culture, User user)
        {
            // Access is loaded once, before the loop, rather than once per module. With a null
            // user the empty list makes HasAccess and ShowItem false for every module.
            var access = user == null ? new List<Modules>() : _moduleAccessService.GetUserAccess(user.Id).ToList();

            // ToList runs the query at once, so the settings are read during this call and not
            // later, when the caller enumerates.
            return ModuleList.Select(item =>
            {
                var json = _messageSettingsService.Get($"module.{item.Name}");
                // A missing or empty setting leaves data null, so Icon is null and the title falls
                // back to the module name. Text that is not valid JSON makes DeserializeObject
                // throw, which fails the whole call.
                var data = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<ModuleUrlDataContainer>(json);
                var hasAccess = access.Contains(item.Module);
                // With culture "de" and a Culture map that holds "de", that entry becomes the
                // title; a null culture, a missing map or a missing key gives the module name
                // instead. ShowItem always equals HasAccess.
                return new ModuleUrl
                {
                    Name = item.Name,
                    Url = _messageSettingsService.GetDefault(item.UrlKey, item.UrlDefault),
                    Title = data?.Culture != null && culture != null && data.Culture.TryGetValue(culture, out var title) ? title : item.Name,
                    Icon = data?.Icon,
                    HasAccess = hasAccess,
                    ShowItem = hasAccess
                };
            }).ToList();
        }
    }
}
