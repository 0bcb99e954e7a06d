/*
 * Reads and writes one server-wide settings record, stored as a JSON string under a fixed key in
 * the message settings repository. GetSettings takes the first record's value, deserializes it,
 * and fills in a fresh container and team settings where they are absent, so callers never receive
 * null. Save serializes the whole container and writes it back under the same key.
 */
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Settings.Section;
using TORTELIO.Storage.Server.Dal.Messages;
using TORTELIO.Storage.Server.Services.Settings;

namespace TORTELIO.Storage.Server.Services.Impl.Settings
{
    /// <summary>
    /// The server-wide settings, kept as JSON in the message setting "commonSettings".
    /// </summary>
    public class CommonSettingsService : ICommonSettingsService
    {
        private const string Key = "commonSettings";

        private readonly IMessageSettingsRepository _messageSettingsRepository;

        public CommonSettingsService(IMessageSettingsRepository messageSettingsRepository)
        {
            _messageSettingsRepository = messageSettingsRepository;
        }

        public CommonSettingsDataContainer GetSettings()
        {
            // Only the first record returned for the key is read; a null result, an empty list or
            // a null record all leave json null.
            var json = _messageSettingsRepository.Get(Key)?.FirstOrDefault()?.Value;
            // An empty value, or stored text that deserializes to null such as the JSON literal
            // null, yields a default container instead.
            var settings = (string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<CommonSettingsDataContainer>(json))
                           ?? new CommonSettingsDataContainer();
            // TeamSettings is filled in even when the stored JSON lacks it, so callers can read it
            // without a null check.
            settings.TeamSettings ??= new TeamSettings();
            return settings;
        }

        public void Save(CommonSettingsDataContainer container)
        {
            // The whole container is written as one JSON value, with Lang set to an empty string
            // on every save.
            _messageSettingsRepository.Save(new MessageSettingsData
            {
                Key = Key,
                Value = JsonConvert.SerializeObject(container),
                Lang = string.Empty
            });
        }
    }
}
